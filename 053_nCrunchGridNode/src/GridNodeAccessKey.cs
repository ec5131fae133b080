/*
 * Keeps a random access key as a custom persisted property on a machine-wide CNG key named by the
 * caller, and returns it as a Base64 string. LoadOrCreate and Reset both go through loadOrReset,
 * which uses a global named mutex so that only one process at a time reads or writes the key.
 * Reset always writes fresh bytes and ignores the result. When IsKeptInFile is true, the work is
 * handed to loadOrResetFile instead of the CNG store.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using nCrunch.Core.Grid.Connectivity;

namespace nCrunch.GridNode
{
    public partial class GridNodeAccessKey
    {
        /// <summary>
        /// Name of the custom CNG property that holds the raw key bytes. If it changes, existing
        /// keys are no longer found and new ones get generated.
        /// </summary>
        private const string _propertyName = "NCrunch Grid Client Access Key";
        
        public static string LoadOrCreate(string identityKeyName)
        {
            return loadOrReset(identityKeyName, false);
        }

        public static void Reset(string identityKeyName)
        {
            loadOrReset(identityKeyName, true);
        }

        private static string loadOrReset(string identityKeyName, bool reset)
        {
            // The Global\ prefix makes the mutex visible across sessions, so two callers cannot
            // each generate and persist a different key.
            using (var mutex = new Mutex(false, @"Global\NCrunchGridNodeAccessKey"))
            {
                var gotLock = false;
                try
                {
                    try
                    {
                        gotLock = mutex.WaitOne(TimeSpan.FromSeconds(10));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still owned by this thread once the exception is
                        // thrown, so it is treated as acquired and released in finally.
                        gotLock = true;
                    }

                    if (!gotLock)
                        throw new TimeoutException("Timed out while opening the grid node access key.");

                    if (IsKeptInFile)
                        return loadOrResetFile(identityKeyName, reset);
                    
                    using (var key = CngKey.Open(identityKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                    {
                        // On reset, or when the property is absent, control falls through and new
                        // bytes are generated.
                        if (!reset && key.HasProperty(_propertyName, CngPropertyOptions.CustomProperty))
                        {
                            var property = key.GetProperty(_propertyName, CngPropertyOptions.CustomProperty);
                            var value = Convert.ToBase64String(property.GetValue());
                            GridConnectionInvitation.ValidateAccessKey(value);
                            return value;
                        }

                        // 32 random bytes encode to a 44-character Base64 string: 11 groups of 4
                        // characters, with one '=' of padding.
                        var bytes = new byte[32];
                        using (var rng = RandomNumberGenerator.Create())
                            rng.GetBytes(bytes);

                        // The Persist flag stores the property with the key, so later opens find
                        // it.
                        key.SetProperty(new CngProperty(_propertyName, bytes, CngPropertyOptions.CustomProperty | CngPropertyOptions.Persist));
                        return Convert.ToBase64String(bytes);
                    }
                }
                finally
                {
                    // Release only if acquired, because releasing a mutex this thread does not own
                    // throws.
                    if (gotLock)
                        mutex.ReleaseMutex();
                }
            }
        }
    }
}
