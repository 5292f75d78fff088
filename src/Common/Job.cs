/*
 * Data holder for a job, combining a command and its arguments with a name and a resource ID.
 */
namespace RennoVan.Common
{
    public class Job
    {
        public string Command { get; set; }
        public string Args { get; set; }
        public string Name { get; set; }
        public string ResourceId { get; set; }
    }
}
