namespace IDComponent.Utility
{
    /// <summary>A mapped network share stored by the desktop app (a row of the map details file).</summary>
    public class MapDetails
    {
        public string RemotePath { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>A UNC share with the drive letter and credentials it was mapped with (map information file).</summary>
    public class MapDriveUNCInfo
    {
        public string UNCPath { get; set; }
        public string DriveLetter { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
