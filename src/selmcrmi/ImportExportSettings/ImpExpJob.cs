/*
 * Describes import and export jobs as plain data: a job type, a source and a destination each with
 * a Location and a LocationType, and password fields. The constructor creates both Location
 * objects and their setters are private, so callers set LocationName on the existing objects. A
 * new job's type and location types start as Import and Folder.
 */
namespace selmcrmi.ImportExportSettings
{
    public enum JobType { Import, ExportedDbFile }

    public enum LocationType { Folder }

    public class Location
    {
        public string LocationName { get; set; }
    }

    /// <summary>
    /// An import or export job: where from, where to and its passwords
    /// </summary>
    public class ImpExpJob
    {
        public ImpExpJob()
        {
            SourceLocation = new Location();
            DestinationLocation = new Location();
        }

        public JobType JobType { get; set; }
        public Location SourceLocation { get; private set; }
        public Location DestinationLocation { get; private set; }
        public LocationType SourceLocType { get; set; }
        public LocationType DestinationLocType { get; set; }
        public string Password { get; set; }
        public string Password1 { get; set; }
        public string Password2 { get; set; }
        public bool DecryptAnonymizedData { get; set; }
    }
}
