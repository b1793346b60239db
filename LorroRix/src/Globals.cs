namespace LorroRix
{
    /// <summary>
    /// The running add-in, set when Outlook creates it.
    /// </summary>
    public static class Globals
    {
        public static ThisAddIn ThisAddIn { get; set; }
    }
}
