/*
 * Data holder for a command, a name and an argument, with string properties only.
 */
namespace RennoVan.Common
{
    public class JsonDescription
    {
        public string Cmd { get; set; }
        public string Name { get; set; }
        public string Arg { get; set; }
    }
}
