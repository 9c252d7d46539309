namespace SpareDesktopAgent
{
    /// <summary>
    /// What the e-mail form is for. Binding is first, so a guest's form starts on keeping its
    /// data; reset goes to its own endpoint and the others are sent as the "intent" field.
    /// </summary>
    internal enum NativeAccountIntent
    {
        Bind,
        SignIn,
        Register,
        ResetPassword
    }
}
