/*
 * Starts a XAML application whose App also acts as the XAML metadata provider. The first
 * GetXamlType call loads the user assemblies through the base class if needed and builds a
 * RunTimeXamlInfoProvider over them, and every later type lookup goes through that provider. On a
 * normal launch, OnLaunched initialises the Windows Store environment on a separate thread.
 * initialiseNCrunchTaskRunner reads launch arguments from a binary file in the current directory
 * and passes arguments 3 to 8 to a TaskEnvironment.
 */
using System;
using System.Collections.Generic;
using Windows.UI.Xaml;
using System.Threading;
using NCrunch.WindowsStoreRuntime;
using NCrunch.TaskRunner;
using Windows.UI.Xaml.Markup;
using System.Globalization;

namespace NCrunch.AppContainer
{
    public class ServiceMain
    {
        public static void Main(string[] args)
        {
            Windows.UI.Xaml.Application.Start((p) => new App());
        }
    }

    [CLSCompliant(false)]
    public class App : Windows.UI.Xaml.Application, Windows.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private RunTimeXamlInfoProvider xamlInfoProvider;

        public IXamlType GetXamlType(string runtimeClassName)
        {
            // The provider captures userAssemblies when it is built, so the assemblies must be
            // loaded before it is created.
            if (userAssemblies == null)
            {
                base.LoadUserAssemblies();
            }
            if (xamlInfoProvider == null)
            {
                xamlInfoProvider = new RunTimeXamlInfoProvider(userAssemblies);
            }
            // This interface name is answered with null whatever its casing, without consulting
            // the provider.
            if (string.Compare(runtimeClassName, "Windows.UI.Xaml.IDependencyObject", true, CultureInfo.InvariantCulture) == 0)
                return null;
            return xamlInfoProvider.GetXamlTypeByFullName(runtimeClassName);
        }

        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new XmlnsDefinition[] {};
        }



        protected override void OnLaunched(Windows.ApplicationModel.Activation.LaunchActivatedEventArgs args)
        {
            if (args.Kind != Windows.ApplicationModel.Activation.ActivationKind.Launch)
                return;
            // Running on a new thread lets OnLaunched return without waiting for the environment
            // to initialise.
            Thread thread = new Thread(() =>
                {
                    WindowsStoreEnvironment.InitialiseEnvironment();
                }
            );
            thread.Start();
        }

        public IXamlType GetXamlType(Type type)
        {
            // Passing the full name means both overloads share the provider's cache entries.
            return GetXamlType(type.FullName);
        }

        private static void initialiseNCrunchTaskRunner()
        {
            var pathOfArgumentsFile = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "launchargs.ncrunch");

            var arguments = new List<string>();
            using (var fileStream = new System.IO.FileStream(pathOfArgumentsFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                var reader = new System.IO.BinaryReader(fileStream);

                // The file holds an Int32 count followed by that many length-prefixed BinaryReader
                // strings.
                var totalArguments = reader.ReadInt32();
                while (totalArguments-- > 0)
                {
                    arguments.Add(reader.ReadString());
                }
            }

            var taskEnvironment = new TaskEnvironment();
            // Indexes up to 8 need a count of at least nine; the first argument is parsed with the
            // current culture.
            taskEnvironment.InitialiseAppDomain(int.Parse(arguments[3]), arguments[4], arguments[5], arguments[6], arguments[7], arguments[8]);
            Thread.CurrentThread.Suspend();
        }
    }
}
