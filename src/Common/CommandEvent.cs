/*
 * Plain data holders: CommandEvent carries a command, resource ID and name, and ExeArg pairs an
 * executable with its argument string.
 */
namespace RennoVan.Common
{
    public class CommandEvent
    {
        public string Command { get; set; }
        public string ResourceId { get; set; }
        public string Name { get; set; }
    }
    public class ExeArg
    {
        public string Exe { get; set; }
        public string Arg { get; set; }
    }
}
