/*
 * Holds the capture settings for one video source, stores them under the current user's registry
 * and applies them to an ICapture. CaptureConfig owns an OutputCaps, a CrossbarInput and a
 * VideoProcAmpConfig. Its Save and Load build a key path from a caller's base key plus a fixed
 * subkey, write or read their own values, and then pass that same open key to each part's Save or
 * Load. VideoProcAmp values go into a nested subkey. SetCapture turns the stored device paths into
 * devices and works out the crossbar routing. Static helpers use the same key for per-device
 * location names and the last volume.
 */
using DirectShowLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoCapture
{
    internal class CrossbarInput //could be used to record necessary data for crossbar configuration reconnection
    {
        /// <summary>
        /// A value of -1 means no crossbar input has been chosen, and any negative value makes
        /// IsEmpty true.
        /// </summary>
        private int index = -1;
        public bool IsEmpty { get { return index < 0; } }
        public int Index { get { return index; } set { index = value; } }
        private string name = string.Empty;
        public string Name { get { return name; } set { name = value; } }

        public CrossbarInput() { }
        public CrossbarInput(int index, string name) : this()
        {
            this.index = index;
            this.name = name;
        }

        /// <summary>
        /// Returns a separate copy. Both fields hold an int and an immutable string, so changing
        /// the copy never affects this instance.
        /// </summary>
        public CrossbarInput Clone()
        {
            CrossbarInput crossbarInput = new CrossbarInput(index, name);
            return crossbarInput;
        }

        /// <summary>
        /// Writes the index as a DWORD and the name as a string straight into the given key, next
        /// to the other capture values, so these value names must not clash with theirs. Returns
        /// false only when the key is null.
        /// </summary>
        public bool Save(RegistryKey registryKey)
        {
            if (registryKey != null)
            {
                registryKey.SetValue("CrossbarIndex", index, RegistryValueKind.DWord);
                registryKey.SetValue("CrossbarName", name, RegistryValueKind.String);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads back what Save wrote. A missing CrossbarIndex gives 0, not -1, so after loading
        /// from a key without it IsEmpty is false and input 0 is selected. A missing name gives an
        /// empty string. Returns false only when the key is null.
        /// </summary>
        public bool Load(RegistryKey registryKey)
        {
            if (registryKey != null)
            {
                index = (int)registryKey.GetValue("CrossbarIndex", 0);
                name = (string)registryKey.GetValue("CrossbarName", String.Empty);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Holds one VideoProcAmp property setting. IsValid says whether Value and Flags should be
    /// saved; a new instance is invalid, with zero value and zero flags.
    /// </summary>
    internal class VideoProcAmpConfigValue //could be used to record necessary data for VideoProcAmp configuration
    {
        private int value;
        public int Value { get { return value; } set { this.value = value; } }
        private VideoProcAmpFlags flags;
        public VideoProcAmpFlags Flags { get { return flags; } set { flags = value; } }
        private bool isValid;
        public bool IsValid { get { return isValid; } set { isValid = value; } }

        /// <summary>
        /// Copies all three fields from the source into this instance, so the two objects stay
        /// separate; a null source throws.
        /// </summary>
        public void Copy(VideoProcAmpConfigValue videoProcAmpConfigValue)
        {
            value = videoProcAmpConfigValue.value;
            flags = videoProcAmpConfigValue.flags;
            isValid = videoProcAmpConfigValue.isValid;
        }
    }

    internal class VideoProcAmpConfig //could be used to record necessary data for VideoProcAmp configuration
    {
        /// <summary>
        /// Has one entry for each VideoProcAmpProperty name, all created in the constructor. The
        /// key set is fixed for the object's lifetime, because no method adds or removes entries
        /// later.
        /// </summary>
        private Dictionary<string, VideoProcAmpConfigValue> values;
        /// <summary>
        /// Returns the stored instance itself, not a copy, so callers change the configuration by
        /// setting its members. A null or unknown name returns null instead of throwing.
        /// </summary>
        public VideoProcAmpConfigValue this[string name]
        {
            get
            {
                VideoProcAmpConfigValue value;
                if ((name is not null) && values.TryGetValue(name, out value))
                {
                    return value;
                }
                else
                {
                    return null;
                }
            }
        }

        public VideoProcAmpConfig()
        {
            // Keys are the enum member names, such as Brightness, so the registry value names
            // match the property names.
            string[] list = Enum.GetNames(typeof(VideoProcAmpProperty));
            if (list != null)
            {
                values = new Dictionary<string, VideoProcAmpConfigValue>(list.Length);
                foreach (string name in list)
                {
                    values.Add(name, new VideoProcAmpConfigValue());
                }
            }
        }

        /// <summary>
        /// Builds a new config with the same key set and copies each entry into the matching new
        /// entry. The result is a deep copy that shares no VideoProcAmpConfigValue objects.
        /// </summary>
        public VideoProcAmpConfig Clone()
        {
            VideoProcAmpConfig videoProcAmpConfig = new VideoProcAmpConfig();
            VideoProcAmpConfigValue item, item2;
            foreach (string key in values.Keys)
            {
                if (values.TryGetValue(key, out item))
                {
                    item2 = videoProcAmpConfig[key];
                    if (item2 != null)
                    {
                        item2.Copy(item);
                    }
                }
            }
            return videoProcAmpConfig;
        }

        /// <summary>
        /// Writes to the VideoProcAmp subkey of the given key. A valid entry is stored as decimal
        /// text under the property name, for example Brightness = "128", and its flags go in a
        /// DWORD named with Flags appended. An invalid entry has both values deleted, and a value
        /// that is already missing causes no error. This keeps old settings from coming back on the
        /// next Load.
        /// </summary>
        public bool Save(RegistryKey baseRegistryKey)
        {
            if ((baseRegistryKey != null) && (values != null))
            {
                RegistryKey registryKey = baseRegistryKey.CreateSubKey("VideoProcAmp");
                if (registryKey != null)
                {
                    VideoProcAmpConfigValue videoProcAmpConfigValue;
                    foreach (string key in values.Keys)
                    {
                        if (values.TryGetValue(key, out videoProcAmpConfigValue) && videoProcAmpConfigValue.IsValid)
                        {
                            registryKey.SetValue(key, videoProcAmpConfigValue.Value.ToString(), RegistryValueKind.String);
                            registryKey.SetValue(key + "Flags", videoProcAmpConfigValue.Flags, RegistryValueKind.DWord);
                        }
                        else
                        {
                            registryKey.DeleteValue(key, false);
                            registryKey.DeleteValue(key + "Flags", false);
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the VideoProcAmp subkey back into the existing entries. A missing or non-numeric
        /// value string marks the entry invalid and leaves Value as it was. For a valid entry,
        /// Flags is replaced only when a Flags value exists; otherwise the previous flags remain.
        /// Registry values whose names are not enum names are ignored. If the key or subkey is
        /// missing, it returns false and changes no entry.
        /// </summary>
        public bool Load(RegistryKey baseRegistryKey)
        {
            if (baseRegistryKey != null)
            {
                RegistryKey registryKey = baseRegistryKey.OpenSubKey("VideoProcAmp");
                if (registryKey != null)
                {
                    VideoProcAmpConfigValue videoProcAmpConfigValue;
                    foreach (string key in values.Keys)
                    {
                        if (values.TryGetValue(key, out videoProcAmpConfigValue))
                        {
                            String valuestring = (String)registryKey.GetValue(key);
                            if (valuestring is not null)
                            {
                                int value_tmp;
                                videoProcAmpConfigValue.IsValid = int.TryParse(valuestring, out value_tmp);
                                if (videoProcAmpConfigValue.IsValid)
                                {
                                    videoProcAmpConfigValue.Value = value_tmp;

                                    object o = registryKey.GetValue(key + "Flags");
                                    if (o is not null)
                                    {
                                        videoProcAmpConfigValue.Flags = (VideoProcAmpFlags)o;
                                    }
                                }
                            }
                            else
                            {
                                videoProcAmpConfigValue.IsValid = false;
                            }
                        }
                    }
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Stores the setup of one capture source. The device paths identify the capture device and the
    /// crossbar device. The three parts belong to this instance, and Clone replaces each of them
    /// with its own copy.
    /// </summary>
    internal class CaptureConfig
    {
        private string devicePath = String.Empty;
        public string DevicePath { get { return devicePath; } set { devicePath = value; } }
        private string crossbarDevicePath = String.Empty;
        public string CrossbarDevicePath { get { return crossbarDevicePath; } set { crossbarDevicePath = value; } }
        private string name = String.Empty;
        public string Name { get { return name; } set { name = value; } }
        private AnalogVideoStandard analogVideoStandard;
        public AnalogVideoStandard AnalogVideoStandard { get { return analogVideoStandard; } set { analogVideoStandard = value; } }
        private OutputCaps outputCaps = new OutputCaps();
        public OutputCaps OutputCaps { get { return outputCaps; } set { outputCaps = value; } }
        private CrossbarInput crossbarInput = new CrossbarInput();
        public CrossbarInput CrossbarInput { get { return crossbarInput; } set { crossbarInput = value; } }
        private VideoProcAmpConfig videoProcAmpConfig = new VideoProcAmpConfig();
        public VideoProcAmpConfig VideoProcAmpConfig { get { return videoProcAmpConfig; } set { videoProcAmpConfig = value; } }

        /// <summary>
        /// These are static, so every CaptureConfig shares them, and they are never saved, loaded
        /// or cloned per instance.
        /// </summary>
        public static bool UseCif = false;
        public static bool Deinterlace = false;

        /// <summary>
        /// Has no setter and is neither stored in the registry nor copied by Clone, so it is true
        /// on every instance.
        /// </summary>
        private bool flipImage = true;
        public bool FlipImage { get { return flipImage; } }

        private string fileName = "";

        public string FileName { get { return fileName; } set { fileName = value; } }

        /// <summary>
        /// Every registry method adds this to the caller's base key, so all data of this class
        /// shares one key under the current user.
        /// </summary>
        const string registrySubKey = "Capture Configuration";

        public CaptureConfig()
        {
            outputCaps = new OutputCaps();
            crossbarInput = new CrossbarInput();
        }

        /// <summary>
        /// Applies this configuration to the capture object. Each device is looked up by its stored
        /// path. If that fails and the list has devices, the first one in the list is used;
        /// otherwise the property keeps whatever the lookup returned. Routing comes from both
        /// devices and the stored crossbar input index, which is -1 for an empty input, and it is
        /// set to null when either device is missing.
        /// </summary>
        public void SetCapture(ICapture capture)
        {
            capture.CaptureDevice = CaptureHelper.FindCaptureDevice(devicePath);
            if (capture.CaptureDevice == null)
            {
                List<DsDevice> captureList = CaptureHelper.GetCaptureList();
                if (captureList.Count > 0)
                {
                    capture.CaptureDevice = captureList[0];
                }
            }
            capture.CrossbarDevice = CaptureHelper.FindCrossbarDevice(crossbarDevicePath);
            if (capture.CrossbarDevice == null)
            {
                List<DsDevice> captureCrossbardeviceList = CaptureHelper.GetCrossbarList();
                if (captureCrossbardeviceList.Count > 0)
                {
                    capture.CrossbarDevice = captureCrossbardeviceList[0];
                }
            }
            capture.OutputCaps = outputCaps;
            if (capture.CaptureDevice != null && capture.CrossbarDevice != null)
            {
                capture.Routing = CaptureHelper.FindRouting(capture.CaptureDevice, capture.CrossbarDevice, crossbarInput.Index);
            }
            else
            {
                capture.Routing = null;
            }
        }

        /// <summary>
        /// Makes deep copies of the parts through their own Clone methods, so changes to the copy
        /// leave this instance unchanged. The static flags are shared anyway, and flipImage takes
        /// its default value.
        /// </summary>
        public CaptureConfig Clone()
        {
            CaptureConfig captureConfig = new CaptureConfig()
            {
                devicePath = this.devicePath,
                crossbarDevicePath = this.crossbarDevicePath,
                name = this.name,
                OutputCaps = this.outputCaps.Clone(),
                CrossbarInput = this.crossbarInput.Clone(),
                AnalogVideoStandard = this.analogVideoStandard,
                VideoProcAmpConfig = this.videoProcAmpConfig.Clone(),
                FileName = this.fileName,
            };
            return captureConfig;
        }

        /// <summary>
        /// Trims trailing whitespace from the base key and adds a backslash if there is none. For
        /// example, "Software\App " becomes "Software\App\Capture Configuration", which is then
        /// created or opened under the current user. An empty or blank base key returns false. The
        /// result is false if any part's Save fails, but all parts are still written, because
        /// &amp;= does not short-circuit.
        /// </summary>
        public bool Save(string baseKey)
        {
            baseKey = baseKey.TrimEnd();
            if (baseKey.Length > 0)
            {
                bool result = true;
                // Indexing the last character is safe here, because the length check above
                // guarantees at least one character.
                if (baseKey[baseKey.Length - 1] != '\\')
                {
                    baseKey += "\\";
                }
                baseKey += CaptureConfig.registrySubKey;
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(baseKey);
                if (registryKey != null)
                {
                    registryKey.SetValue("DevicePath", devicePath, RegistryValueKind.String);
                    registryKey.SetValue("CrossbarDevicePath", crossbarDevicePath, RegistryValueKind.String);
                    registryKey.SetValue("Name", name, RegistryValueKind.String);
                    registryKey.SetValue("AnalogVideoStandard", (int)analogVideoStandard, RegistryValueKind.DWord);
                    registryKey.SetValue("FileName", fileName, RegistryValueKind.String);
                    result &= outputCaps.Save(registryKey);
                    result &= crossbarInput.Save(registryKey);
                    result &= videoProcAmpConfig.Save(registryKey);
                    return result;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads from the same key path that Save uses. Missing values fall back to empty strings
        /// and AnalogVideoStandard.None. Fields are overwritten only when the key exists; an empty
        /// base key or a missing key returns false and leaves the configuration unchanged.
        /// </summary>
        public bool Load(string baseKey)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("VideoCapture", $"CaptureConfig.Load() - Loading configuration from registry baseKey='{baseKey}'", Microsoft.Extensions.Logging.LogLevel.Debug);
            baseKey = baseKey.TrimEnd();
            if (baseKey.Length > 0)
            {
                bool result = true;
                if (baseKey[baseKey.Length - 1] != '\\')
                {
                    baseKey += "\\";
                }
                baseKey += CaptureConfig.registrySubKey;
                GalnoBex.Logging.ApplicationLogs.AddLog("VideoCapture", $"CaptureConfig.Load() - Opening registry key: {baseKey}", Microsoft.Extensions.Logging.LogLevel.Debug);
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(baseKey);
                if (registryKey != null)
                {
                    devicePath = (string)registryKey.GetValue("DevicePath", String.Empty);
                    crossbarDevicePath = (string)registryKey.GetValue("CrossbarDevicePath", String.Empty);
                    name = (string)registryKey.GetValue("Name", String.Empty);
                    // Save stores the standard as a DWORD, which reads back as a boxed int; the
                    // cast turns it back into the enum.
                    analogVideoStandard = (AnalogVideoStandard)registryKey.GetValue("AnalogVideoStandard", AnalogVideoStandard.None);
                    fileName = (string)registryKey.GetValue("FileName", String.Empty);

                    GalnoBex.Logging.ApplicationLogs.AddLog("VideoCapture", $"CaptureConfig.Load() - " +
                        $"Configuration loaded: DevicePath='{devicePath}', Name='{name}', CrossbarDevicePath='{crossbarDevicePath}', FileName='{fileName}'", Microsoft.Extensions.Logging.LogLevel.Debug);

                    result &= outputCaps.Load(registryKey);
                    result &= crossbarInput.Load(registryKey);
                    // The VideoProcAmp result is not added to the return value, so a missing
                    // VideoProcAmp subkey does not make Load report failure.
                    videoProcAmpConfig.Load(registryKey);
                    GalnoBex.Logging.ApplicationLogs.AddLog("VideoCapture", $"CaptureConfig.Load() - Complete, result={result}", Microsoft.Extensions.Logging.LogLevel.Debug);
                    return result;
                }
                else
                {
                    GalnoBex.Logging.ApplicationLogs.AddLog("VideoCapture", $"CaptureConfig.Load() - Registry key not found: {baseKey}", Microsoft.Extensions.Logging.LogLevel.Debug);
                }
            }
            else
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("VideoCapture", $"CaptureConfig.Load() - baseKey is empty!", Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return false;
        }

        /// <summary>
        /// Stores a display name in a value named after the device path, in the same key as the
        /// configuration; for example, the value name is the device path and the data is
        /// "Entrance". Returns false only for an empty or blank base key or when the key cannot be
        /// created.
        /// </summary>
        public static bool SaveLocationName(string baseKey, string devicePath, string name)
        {
            baseKey = baseKey.TrimEnd();
            if (baseKey.Length > 0)
            {
                bool result = true;
                if (baseKey[baseKey.Length - 1] != '\\')
                {
                    baseKey += "\\";
                }
                baseKey += CaptureConfig.registrySubKey;
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(baseKey);
                if (registryKey != null)
                {
                    registryKey.SetValue(devicePath, name, RegistryValueKind.String);
                    return result;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the name written by SaveLocationName. An empty base key, a missing key or an
        /// unknown device path each give an empty string.
        /// </summary>
        public static string GetLocationName(string baseKey, string devicePath)
        {
            baseKey = baseKey.TrimEnd();
            string name = "";
            if (baseKey.Length > 0)
            {
                if (baseKey[baseKey.Length - 1] != '\\')
                {
                    baseKey += "\\";
                }
                baseKey += CaptureConfig.registrySubKey;
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(baseKey);
                if (registryKey != null)
                {
                    name = (string)registryKey.GetValue(devicePath, "");
                }
            }

            return name;
        }

        /// <summary>
        /// Reads the volume that SaveLastVolume stored as text. A missing key or value falls back
        /// to "0". Text that does not parse also gives 0, because TryParse sets its output to 0 on
        /// failure; for example, "75" gives 75 and "loud" gives 0.
        /// </summary>
        public static int GetLastVolume(string baseKey)
        {
            baseKey = baseKey.TrimEnd();
            string volume = "0";
            int volumeI;
            if (baseKey.Length > 0)
            {
                if (baseKey[baseKey.Length - 1] != '\\')
                {
                    baseKey += "\\";
                }
                baseKey += CaptureConfig.registrySubKey;
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(baseKey);
                if (registryKey != null)
                {
                    volume = (string)registryKey.GetValue("LastVolume", "0");
                }
            }
            volumeI = 0;
            int.TryParse(volume, out volumeI);
            return volumeI;
        }

        /// <summary>
        /// Writes the volume as decimal text instead of a DWORD, because GetLastVolume parses text.
        /// Returns false for an empty or blank base key.
        /// </summary>
        public static bool SaveLastVolume(string baseKey, int volume)
        {
            baseKey = baseKey.TrimEnd();
            if (baseKey.Length > 0)
            {
                bool result = true;
                if (baseKey[baseKey.Length - 1] != '\\')
                {
                    baseKey += "\\";
                }
                baseKey += CaptureConfig.registrySubKey;
                RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(baseKey);
                if (registryKey != null)
                {
                    registryKey.SetValue("LastVolume", volume.ToString(), RegistryValueKind.String);
                    return result;
                }
            }
            return false;
        }
    }
}
