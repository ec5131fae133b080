/*
 * Collects assembly binding redirects and renders them as an assemblyBinding XML block. Add keeps
 * one entry per name, culture and public key token, and replaces an existing entry only when the
 * incoming NewVersion is higher by semantic-version comparison. AddRange instead skips any
 * incoming entry whose name is already present, ignoring case, and does not compare versions. Each
 * entry renders itself through ToString, and ToXml joins them in list order, so a replaced entry
 * moves to the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement
{
    public class DependentAssemblies: IEnumerable<DependentAssembly>
    {
        /// <summary>
        /// Kept in insertion order, and ToXml writes entries in this order.
        /// </summary>
        List<DependentAssembly> _dependentAssemblies;

        public DependentAssemblies()
        {
            _dependentAssemblies = new List<DependentAssembly>();
        }

        public IEnumerator<DependentAssembly> GetEnumerator()
        {
            return _dependentAssemblies.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void AddRange(IEnumerable<DependentAssembly> dependentAssemblies)
        {
            // Matches on AssemblyName alone, ignoring case. An existing entry is kept even when
            // the incoming one has a newer version.
            _dependentAssemblies.AddRange(dependentAssemblies.Where(d => !_dependentAssemblies.Any(de => de.AssemblyName.Equals(d.AssemblyName, StringComparison.InvariantCultureIgnoreCase))));
            dependentAssemblies.Do(logAssemblyBeingRedirected);
        }

        public void Add(DependentAssembly dependentAssembly)
        {
            // Identity here is name, culture and public key token, compared with case-sensitive
            // string Equals, unlike the case-insensitive name match in AddRange.
            var existing = _dependentAssemblies.FirstOrDefault(a => a.AssemblyName.Equals(dependentAssembly.AssemblyName) && a.Culture.Equals(dependentAssembly.Culture) && a.PublicKeyToken.Equals(dependentAssembly.PublicKeyToken));

            if (existing != null)
            {
                // Replaces only when the existing NewVersion is semantically lower. For example,
                // existing 4.0.0 with incoming 4.2.0 swaps them, while equal versions keep the
                // existing entry and log it as higher.
                if (existing < dependentAssembly)
                {
                    Logger.LogLine(LogVerbosity.Debug, $"Removed binding redirect for: {existing.AssemblyName}, culture: {existing.Culture}, location: {existing.Path}, {existing.NewVersion}, {existing.OldVersion}, {existing.PublicKeyToken}");

                    _dependentAssemblies.Remove(existing);
                    _dependentAssemblies.Add(dependentAssembly);

                    logAssemblyBeingRedirected(dependentAssembly);
                }
                else
                {
                    Logger.LogLine(LogVerbosity.Debug, $"Not adding (Higher version present) binding redirect for: {dependentAssembly.AssemblyName}, culture: {dependentAssembly.Culture}, location: {dependentAssembly.Path}, {dependentAssembly.NewVersion}, {dependentAssembly.OldVersion}, {dependentAssembly.PublicKeyToken}");
                }
            }
            else
            {
                if (!_dependentAssemblies.Contains(dependentAssembly))
                {
                    _dependentAssemblies.Add(dependentAssembly);
                    logAssemblyBeingRedirected(dependentAssembly);
                }
                else
                {
                    Logger.LogLine(LogVerbosity.Debug, $"Not adding (already present) binding redirect for: {dependentAssembly.AssemblyName}, culture: {dependentAssembly.Culture}, location: {dependentAssembly.Path}, {dependentAssembly.NewVersion}, {dependentAssembly.OldVersion}, {dependentAssembly.PublicKeyToken}");
                }
            }
        }

        private static void logAssemblyBeingRedirected(DependentAssembly dependentAssembly)
        {
            Logger.LogLine(LogVerbosity.Debug, $"Added binding redirect for: {dependentAssembly.AssemblyName}, culture: {dependentAssembly.Culture}, location: {dependentAssembly.Path}, {dependentAssembly.NewVersion}, {dependentAssembly.OldVersion}, {dependentAssembly.PublicKeyToken}");
        }

        /// <summary>
        /// Wraps the entries in the asm.v1 assemblyBinding element. An empty collection still
        /// produces the opening and closing tags.
        /// </summary>
        public string ToXml()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(@"<assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">");
            foreach (var d in _dependentAssemblies)
                stringBuilder.AppendLine(d.ToString());
            stringBuilder.AppendLine(@"</assemblyBinding>");

            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// One binding redirect. Equality and hashing cover all six properties, while the comparison
    /// operators look only at NewVersion.
    /// </summary>
    public class DependentAssembly
    {
        public string AssemblyName { get; set; }
        public string Culture { get; set; }
        public string PublicKeyToken { get; set; }
        public string OldVersion { get; set; }
        public string NewVersion { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// Writes a dependentAssembly element with the identity, the redirect range, and a codeBase
        /// whose version is NewVersion and whose href is Path, using CRLF line endings.
        /// </summary>
        public override string ToString()
        {
            return "<dependentAssembly>\r\n"
                + $"\t<assemblyIdentity name=\"{AssemblyName}\" culture=\"{Culture}\" publicKeyToken=\"{PublicKeyToken}\" />\r\n"
                + $"\t<bindingRedirect oldVersion=\"{OldVersion}\" newVersion=\"{NewVersion}\" />\r\n"
                + $"\t<codeBase version=\"{NewVersion}\" href=\"{Path}\"/>\r\n"
                + "</dependentAssembly>\r\n";
        }

        /// <summary>
        /// Arguments that are not DependentAssembly fall back to object reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var d = obj as DependentAssembly;
            if (d == null)
                return base.Equals(obj);
            return Equals(d);
        }

        protected bool Equals(DependentAssembly other)
        {
            return string.Equals(AssemblyName, other.AssemblyName) && string.Equals(Culture, other.Culture) && string.Equals(PublicKeyToken, other.PublicKeyToken) && string.Equals(OldVersion, other.OldVersion) && string.Equals(NewVersion, other.NewVersion) && string.Equals(Path, other.Path);
        }

        /// <summary>
        /// Combines all six properties with the multiply-by-397-and-XOR pattern, counting null as
        /// 0, so equal objects hash alike. The unchecked block lets the multiplication wrap on
        /// overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (AssemblyName != null ? AssemblyName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Culture != null ? Culture.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PublicKeyToken != null ? PublicKeyToken.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (OldVersion != null ? OldVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (NewVersion != null ? NewVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Path != null ? Path.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Each call parses both NewVersion strings into SemanticVersion values before comparing
        /// them.
        /// </summary>
        public static bool operator >(DependentAssembly a, DependentAssembly b)
        {
            return new SemanticVersion(a.NewVersion).CompareTo(new SemanticVersion(b.NewVersion)) >= 0;
        }

        public static bool operator <(DependentAssembly a, DependentAssembly b)
        {
            return new SemanticVersion(a.NewVersion).CompareTo(new SemanticVersion(b.NewVersion)) < 0;
        }
    }
}
