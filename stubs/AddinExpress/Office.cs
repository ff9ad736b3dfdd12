// Stand-in for the Office shared library's command bar (office.dll): the name the add-in reads.
namespace Microsoft.Office.Core
{
    public class CommandBar
    {
        public CommandBar(string name) { Name = name; }
        public string Name { get; }
    }
}
