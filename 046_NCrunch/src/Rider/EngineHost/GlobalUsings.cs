// The engine host was written with implicit usings (ImplicitUsings); these are they.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
