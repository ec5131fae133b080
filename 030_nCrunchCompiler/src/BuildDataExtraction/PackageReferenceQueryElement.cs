/*
 * Gathers a project's NuGet package references by injecting an MSBuild fragment into a build query
 * and then reading the marker lines that fragment prints back out of the build output.
 * WriteToBuildQuery must be used first. ParseResultsFromBuildOutput then turns each marked line
 * into dependencies, and CreatePackageDependencies hands over the accumulated list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace nCrunch.Compiler.BuildDataExtraction
{
    public class PackageReferenceQueryElement : IBuildQueryElement
    {
        public PackageReferenceQueryElement()
        {
            packageDependencies = new List<UserNugetPackageDependency>();
        }

        public void WriteToBuildQuery(StringBuilder buildScript)
        {
            // The ItemGroup merges three reference item types into one item list, and the %(...)
            // metadata in the Message makes MSBuild batch the target so that it prints one line
            // per distinct identity and version. The replacement Build target exists only to run
            // that target.
            buildScript.Append(@"     <ItemGroup>
							    <nCrunchPackageReference Include='@(PackageReference)' />
							    <nCrunchPackageReference Include='@(PackageReferenceUpdate)' />
							    <nCrunchPackageReference Include='@(GlobalPackageReference)' />
						      </ItemGroup>
							<Target Name='nCrunchPackageReferenceTarget'>
							    <Message Importance='High' Text='nCrunchPackageReferenceStart:%(nCrunchPackageReference.Identity)|%(nCrunchPackageReference.Version)' />
							</Target>
		                    <Target Name='Build'>
  				                <CallTarget Targets='nCrunchPackageReferenceTarget' ContinueOnError='false' />
	                        </Target>");
        }

        /// <summary>
        /// Results are appended to the existing list and never cleared, so calling this twice adds
        /// the entries twice.
        /// </summary>
        public void ParseResultsFromBuildOutput(IList<string> buildOutput)
        {
            const string prefixLookup = "nCrunchPackageReferenceStart:";

            foreach (var line in buildOutput)
            {
                ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Debug, line);
                // Every line is logged first, including the ones that are not markers.
                if (!line.StartsWith(prefixLookup))
                    continue;
                var packageReferenceExtraction =
                    line.Substring(prefixLookup.Length, line.Length - prefixLookup.Length).Split('|');
                // The identity part may hold several ids separated by ';', and each one receives
                // the same version. For example, "nCrunchPackageReferenceStart:A;B|1.0" yields A
                // 1.0 and B 1.0.
                var packageIDs = packageReferenceExtraction[0].Split(';');

                for (var i = 0; i < packageIDs.Length; i++)
                {
                    var userNugetPackageDependency = new UserNugetPackageDependency(packageIDs[i], packageReferenceExtraction[1]);
                    packageDependencies.Add(userNugetPackageDependency);
                }
            }
        }

        /// <summary>
        /// Returns the field itself, not a copy, so later parsing changes what the caller holds.
        /// </summary>
        public List<UserNugetPackageDependency> CreatePackageDependencies()
        {
            return this.packageDependencies;
        }

        private List<UserNugetPackageDependency> packageDependencies;
    }
}
