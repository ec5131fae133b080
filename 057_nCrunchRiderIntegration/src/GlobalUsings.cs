// The project was written with implicit usings (ImplicitUsings) and project-wide usings of its own
// namespaces; these are they.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using nCrunch.Common;
// (nCrunch.Common.EventPiping as a whole would make RoutedEvent ambiguous in the WPF files)
global using RiderSharedEvent = nCrunch.Common.EventPiping.RiderSharedEvent;
global using nCrunch.Common.IO;
global using nCrunch.Common.Logging;
global using nCrunch.Compiler;
global using nCrunch.Client;
global using nCrunch.Client.Navigation;
global using nCrunch.Client.UI.ContextualCommands;
global using nCrunch.Client.UI.ContextualCommands.Commands;
global using nCrunch.VSAddIn;
global using nCrunch.VSAddIn.UI;
global using NCrunch.MCP;
// The engine's handler, as in nCrunch.Client and nCrunch.VSAddIn (nCrunch.Common holds an older one of the same name).
global using QueuedActionHandler = nCrunch.Core.Threading.QueuedActionHandler;
