namespace JalvaRo.Utilities
{
    /// <summary>
    /// The kind of desktop application that sends the events.
    /// </summary>
    public enum AppType
    {
        Other,
        Console,
        WinForms,
        WPF
    }
}
