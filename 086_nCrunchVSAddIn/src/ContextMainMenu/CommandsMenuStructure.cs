/*
 * Parses command-table XML text into a root object that holds symbols, key bindings, command
 * placements and commands. Each part comes from the first element with the matching local name, so
 * XML namespaces do not matter. The object passes itself into placements and commands, and their
 * items later query back through it. ReadFromResource first loads the text from an embedded
 * assembly resource.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class CommandsMenuStructure
    {
        private readonly Symbols _symbols;
        private readonly KeyBindings _keyBindings;
        private readonly CommandPlacements _commandPlacements;
        private Commands _commands;
        
        public CommandsMenuStructure(string content)
        {
            var xDocument = XDocument.Parse(content);
            // First throws if no element has that name, so all four sections are required.
            this._symbols = new Symbols(xDocument.Descendants().First(d => d.Name.LocalName == "Identifiers"));
            this._keyBindings = new KeyBindings(xDocument.Descendants().First(d => d.Name.LocalName == "Keys"));
            this._commandPlacements = new CommandPlacements(xDocument.Descendants().First(d => d.Name.LocalName == "CommandPlacements"), this);
            // Items read the shared object only lazily, after construction, so Commands need not
            // be assigned while its own collections are built.
            this.Commands = new Commands(xDocument.Descendants().First(d => d.Name.LocalName == "Commands"), this);
        }

        public static CommandsMenuStructure ReadFromResource(Assembly assemblyContainingTheResource, string resourceName)
        {
            // Single needs exactly one resource name ending with resourceName. A null stream
            // becomes an empty MemoryStream, which yields empty text, and XDocument.Parse then
            // throws.
            var adaptedResource = assemblyContainingTheResource.GetManifestResourceNames().Single(d => d.EndsWith(resourceName));
            using (var resourceContentStream = new StreamReader(assemblyContainingTheResource.GetManifestResourceStream(adaptedResource) ?? new MemoryStream()))
            {
                return new CommandsMenuStructure(resourceContentStream.ReadToEnd());
            }
        }
        
        public Symbols Symbols => this._symbols;

        public KeyBindings KeyBindings => this._keyBindings;

        public CommandPlacements CommandPlacements => this._commandPlacements;

        public Commands Commands
        {
            get { return this._commands; }
            set { this._commands = value; }
        }

        /// <summary>
        /// Single throws unless exactly one menu is named ToolbarID.
        /// </summary>
        public Menu MainMenu => this.Commands.Menus.Single(d => d.Name == "ToolbarID");
    }
}
