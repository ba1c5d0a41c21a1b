/*
 * Holds only a project's name, as a settable string.
 */
namespace Plugin.Common
{
    public class Project
    {
        public string Name { get; set; }
    }
}
