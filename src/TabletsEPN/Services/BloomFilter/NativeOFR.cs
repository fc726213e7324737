/*
 * Wraps a native Bloom filter library through P/Invoke so callers can ask whether an md5 key is in
 * the filter. The constructor creates a native handle, GetOFReputationSettings configures it from
 * app settings, and CheckIfFileExistInBloomFlter queries it, so calls should come in that order.
 * The native handle is the shared state and goes to every native call that takes a filter pointer.
 * Failures are logged and reported through ERROR_TYPE values rather than thrown.
 */
using EPNetUtils.Helper;
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;


namespace WeldeVel.BloomFilterWrapper
{
    public class NativeOFR
    {

        /// <summary>
        /// Type passed as the source argument to every log call in this class.
        /// </summary>
        private static readonly Type _source = typeof(NativeOFR);
        /// <summary>
        /// Native handle returned by CreateBloomFilterClass, stored as returned with no check.
        /// Dispose resets it to IntPtr.Zero, after which native calls receive a zero pointer.
        /// </summary>
        private IntPtr _bloomFilter;

        private static EPNetUtils.Core.LoggerBase Log
        {
            // The logger is fetched on every access by casting the callback log manager singleton.
            // If that instance is not a LoggerBase, the cast throws InvalidCastException.
            get { return (EPNetUtils.Core.LoggerBase)EPNetUtils.Helper.Log.CallbackLogManager.Instance; }
        }

        /// <summary>
        /// C'tor
        /// </summary>
        public NativeOFR()
        {
            // The handle exists from construction but stays unconfigured until
            // GetOFReputationSettings runs.
            _bloomFilter = BloomFilterDllMethdods.CreateBloomFilterClass();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~NativeOFR()
        {
            // The finalizer passes false, so SuppressFinalize is skipped on this path.
            Dispose(false);
        }

        /// <summary>
        /// disposing of unmanaged and (optionally) managed resources.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            // Only the managed reference is cleared here; no native call is made.
            if (_bloomFilter != IntPtr.Zero)
            {
              _bloomFilter = IntPtr.Zero;
            }
            if (bDisposing)
            {
                // Suppresses finalization only on the explicit dispose path, so a disposed object
                // is not disposed again by the finalizer.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Check if the md5 file exist in bloom filter.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public ERROR_TYPE CheckIfFileExistInBloomFlter(string md5)
        {
            // Buffer that the native BitsSetForKey fills. Entries are later read up to the
            // filter's hash function count.
            uint[] bits       = new uint[20];
            // If the native call throws, this default is what gets returned, so callers see
            // MD5_NOT_CHECKED on an exception.
            ERROR_TYPE result = ERROR_TYPE.MD5_NOT_CHECKED;
            try
            {
                Log.DebugFormat(_source, "Check if the md5: '{0}' exist in BloomFilter", md5);
                // The stopwatch times only the native membership call, not the logging or the bit
                // lookup.
                Stopwatch checkStopwatch = new Stopwatch();
                checkStopwatch.Start();
                // The result may be any ERROR_TYPE value. Only four values are logged below, and
                // others such as BLOOM_FILTER_READ_FAIL are returned without a log entry.
                result = BloomFilterDllMethdods.DoesKeyExistInBloomFilter(_bloomFilter, md5);
                checkStopwatch.Stop();
                if (result == ERROR_TYPE.MD5_DOES_NOT_EXIST_IN_THE_BLOOM_FILTER)
                {
                    Log.DebugFormat(_source, "The md5 does not exist in the BloomFilter. Calculation time was: '{0}' ms", 
                                     checkStopwatch.Elapsed.Milliseconds);
                }
                else if (result == ERROR_TYPE.MD5_EXIST_IN_THE_BLOOM_FILTER)
                {
                    Log.DebugFormat(_source, "The md5 exist in the BloomFilter. Calculation time was: '{0}' ms", 
                                     checkStopwatch.Elapsed.Milliseconds);
                    CheckBitsForKey(md5, bits);
                    string bitsLine                  = "";
                    // The native hash function count sets how many entries are printed. For
                    // example, with 3 hash functions and bits 5, 9 and 12, the line reads "5, 9,
                    // 12, " with a trailing separator.
                    uint   numberOfHashFunctions=BloomFilterDllMethdods.GetNumberOfHashFunctions(_bloomFilter);
                    for ( int i = 0 ; i < numberOfHashFunctions ;i++ )
                    {
                        bitsLine = bitsLine + bits[i] + ", ";
                    }
                    Log.DebugFormat(_source, "The bits for md5: {0}, are: {1}", md5, bitsLine);
                }
                else if (result == ERROR_TYPE.BLOOM_FILTER_FILE_NOT_FOUND)
                {
                    Log.ErrorFormat(_source, "The Blooom Filter file does not exist");
                }
                else if (result == ERROR_TYPE.BLOOM_FILTER_POINTER_IS_NULL)
                {
                     Log.ErrorFormat(_source, "The Blooom Filter pointer is null");
                }
            }
            catch (Exception exception)
            {
                // HandleProcessCorruptedStateExceptions lets corrupted-state exceptions raised in
                // native code, such as access violations, reach this catch on .NET Framework.
                Log.ErrorFormat(_source, "CheckIfFileExistInBloomFlter failed on md5: '{0}' exception message: {1})", md5, exception);
            }
            return result;
        }

        /// <summary>
        /// Configure the bloom filter from the application settings.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void GetOFReputationSettings()
        {
            try
            {
                // Replaced by the native result; this value is only used for logging.
                ERROR_TYPE success = ERROR_TYPE.MD5_NOT_CHECKED;
                const string BLOOM_FILTER_FILE_PATH = "BloomFilterFilePath";
                const string FALSE_POSITIVE_RATE    = "FalsePositiveRate";
                const string HASH_SEED1             = "HashSeed1";
                const string HASH_SEED2             = "HashSeed2";
                
                Log.InfoFormat(_source, "Starting configure Bloom Filter");

                // The configuration file is resolved from the calling assembly's path.
                ConfigurationManagerHelper reader = new ConfigurationManagerHelper(ConfigurationManagerHelper.GetConfigurationFile(AssemblyHelper.GetCallingAssemblyPath()));

                // Missing settings fall back to null for the path and 0 for the rate and both
                // seeds, and are passed to the native code unchanged.
                string filePath          = reader.GetAppSetting<string>(BLOOM_FILTER_FILE_PATH, null, useConfigManager: true);
                double falsePositiveRate = reader.GetAppSetting<double>(FALSE_POSITIVE_RATE, 0, useConfigManager: true);
                uint   hash1             = reader.GetAppSetting<uint>(HASH_SEED1, 0, useConfigManager: true);
                uint   hash2             = reader.GetAppSetting<uint>(HASH_SEED2, 0, useConfigManager: true);
                                
                // Only BLOOM_FILTER_CONFIG_SUCCESS counts as success; every other code goes to the
                // error log.
                success = BloomFilterDllMethdods.ConfigBloomFilter(_bloomFilter, filePath, falsePositiveRate, hash1, hash2);
                if (success == ERROR_TYPE.BLOOM_FILTER_CONFIG_SUCCESS)
                {
                    Log.InfoFormat(_source, "End configure Bloom Filter");
                    // The total bit count is queried only after configuration has succeeded.
                    Log.DebugFormat(_source, "Number of bits in bloom filter is: {0}", BloomFilterDllMethdods.GetTotalNumberOfBits(_bloomFilter));
                }
                else
                {
                    Log.ErrorFormat(_source, "Configuration of bloom filter failed {0}", success);
                }
            }
            catch (Exception exception)
            {
                Log.ErrorFormat(_source, "The configurartion of the bloom filter failed! exception message: '{0}')", exception);
            }
        }

        /// <summary>
        /// Get the bits that are set for the key.
        /// </summary>
        public void CheckBitsForKey(string md5ToCheck, uint[] bits)
        {
            // Passes 0 as numberOfBits and does not pass the filter handle. The array is In/Out,
            // so values written by the native code are copied back into bits.
            BloomFilterDllMethdods.BitsSetForKey(md5ToCheck, bits, 0);
        }
    }

    /// <summary>
    /// P/Invoke declarations for the native library, all using the Cdecl calling convention.
    /// </summary>
    public static class BloomFilterDllMethdods
    {

        public const string BloomFilterDllName      = "BloomFilter.dll";
        /// <summary>
        /// The bare file name is resolved through the standard DLL search order.
        /// </summary>
        private const string _OfflineReputationDllPath = BloomFilterDllName;

        /// <summary>
        /// The md5 is marshalled as a null-terminated ANSI string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_OfflineReputationDllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern ERROR_TYPE DoesKeyExistInBloomFilter(
            IntPtr bloomFilter,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            string md5ToCheck);
        
        /// <summary>
        /// The string has no MarshalAs attribute, so it uses the DllImport default CharSet, which
        /// is ANSI.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_OfflineReputationDllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void BitsSetForKey
            (
            string md5ToCheck,
            [System.Runtime.InteropServices.In,
             System.Runtime.InteropServices.Out]
             uint[] bits,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
             uint numberOfBits
             );
       
        /// <summary>
        /// The file path is marshalled as an ANSI string, the rate as a 64-bit double, and the
        /// seeds as 32-bit unsigned integers.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_OfflineReputationDllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern ERROR_TYPE ConfigBloomFilter
            (
            IntPtr bloomFilter,
            string filePath,
            double falsePositiveRate,
            uint hash1,
            uint hash2
            );
        
        [System.Runtime.InteropServices.DllImport(_OfflineReputationDllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern uint GetTotalNumberOfBits
            (
            IntPtr bloomFilter
            );

        [System.Runtime.InteropServices.DllImport(_OfflineReputationDllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern uint GetNumberOfHashFunctions
            (
            IntPtr bloomFilter
            );

        /// <summary>
        /// Returns the handle used by every other call that takes a filter pointer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_OfflineReputationDllPath, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern IntPtr CreateBloomFilterClass
            (
            );
    }

    /// <summary>
    /// These numeric values are exchanged with the native library as return codes, so they must
    /// match its codes exactly.
    /// </summary>
    public enum ERROR_TYPE
    {
        MD5_NOT_CHECKED = 0,
        MD5_DOES_NOT_EXIST_IN_THE_BLOOM_FILTER = 1,
        MD5_EXIST_IN_THE_BLOOM_FILTER = 2,
        BLOOM_FILTER_FILE_NOT_FOUND = 3,
        BLOOM_FILTER_CONFIG_SUCCESS = 4,
        BLOOM_FILTER_POINTER_IS_NULL = 5,
        BLOOM_FILTER_READ_FAIL = 6,
        BLOOM_FILTER_SEEKG_FAIL = 7,
        BLOOM_FILTER_SEEKG_SUCCESS=8
    }
}
