namespace eDocDefinitions
{
    /// <summary>
    /// Values are the WIA current-intent values, as the scanner writes them unchanged.
    /// </summary>
    public enum ScanColor
    {
        Color = 1,
        Grayscale = 2,
        Black = 4
    }

    public enum ScanSource
    {
        Flatbed,
        Feeder
    }

    public class DriverSettings
    {
        public ScanColor ColorScheme = ScanColor.Color;
        public int Resolution = 300;
        public bool SelectScannnerDialog;
        public string DeviceId = "";
        public ScanSource PaperSource = ScanSource.Flatbed;
    }
}
