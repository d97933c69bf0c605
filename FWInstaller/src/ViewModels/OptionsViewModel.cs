/*
 * Holds the application options as ReactiveUI properties that raise change notifications, and
 * fills them from command-line arguments in ParseArguments. The firmware file page obtains this
 * object through the Splat locator and uses FirmwarePath as its browse folder. Each property is a
 * plain backing field with a setter that notifies only when the value actually changes. Apart from
 * the two theme colours, every option starts at its type default: false for switches and null for
 * strings.
 */
using System;
using ReactiveUI;

namespace FWInstaller.ViewModels
{
    public class OptionsViewModel : ReactiveObject
    {
        private bool skipIntro;
        private bool skipProfiles;
        private bool expertMode;
        private bool topmost;
        private string mediaPath;
        private string mediaSubdir;
        private string language;
        private string devicePath;
        private string firmwarePath;
        private string relaunchPath;
        private bool darkMode;
        /// <summary>
        /// Default theme colours, kept unless -primary_color or -accent_color supply others.
        /// </summary>
        private string primaryColor = "Blue";
        private string accentColor = "LightBlue";
        private string defaultProfile;
        private bool multipleDevices;

        // Public Properties

        public bool SkipIntro
        {
            get => skipIntro;
            set => this.RaiseAndSetIfChanged(ref skipIntro, value);
        }

        public bool SkipProfiles
        {
            get => skipProfiles;
            set => this.RaiseAndSetIfChanged(ref skipProfiles, value);
        }

        public bool ExpertMode
        {
            get => expertMode;
            set => this.RaiseAndSetIfChanged(ref expertMode, value);
        }

        public bool Topmost
        {
            get => topmost;
            set => this.RaiseAndSetIfChanged(ref topmost, value);
        }

        public string MediaPath
        {
            get => mediaPath;
            set => this.RaiseAndSetIfChanged(ref mediaPath, value);
        }

        public string MediaSubdir
        {
            get => mediaSubdir;
            set => this.RaiseAndSetIfChanged(ref mediaSubdir, value);
        }

        public string Language
        {
            get => language;
            set => this.RaiseAndSetIfChanged(ref language, value);
        }

        public string DevicePath
        {
            get => devicePath;
            set => this.RaiseAndSetIfChanged(ref devicePath, value);
        }

        public string RelaunchPath
        {
            get => relaunchPath;
            set => this.RaiseAndSetIfChanged(ref relaunchPath, value);
        }

        public string FirmwarePath
        {
            get => firmwarePath;
            set => this.RaiseAndSetIfChanged(ref firmwarePath, value);
        }

        public bool DarkMode
        {
            get => darkMode;
            set => this.RaiseAndSetIfChanged(ref darkMode, value);
        }

        public string PrimaryColor
        {
            get => primaryColor;
            set => this.RaiseAndSetIfChanged(ref primaryColor, value);
        }

        public string AccentColor
        {
            get => accentColor;
            set => this.RaiseAndSetIfChanged(ref accentColor, value);
        }

        public bool MultipleDevices
        {
            get => multipleDevices;
            set => this.RaiseAndSetIfChanged(ref multipleDevices, value);
        }

        public string DefaultProfile
        {
            get => defaultProfile;
            set => this.RaiseAndSetIfChanged(ref defaultProfile, value);
        }

        /// <summary>
        /// Scans args starting at index 1, so the first element is never treated as an option.
        /// Option names are matched ignoring case, and unrecognised entries are skipped silently.
        /// Switches can only set their flag to true, never back to false. Value options consume the
        /// following element verbatim and advance i past it.
        /// </summary>
        public void ParseArguments(string[] args)
        {
            int nCount = args.Length;
            int i = 1;
            // Example: for {x, -Topmost, -language, de}, -Topmost sets Topmost. -language is read
            // with i already at 3, so args[3] becomes Language and i ends at 4, which stops the
            // loop.
            while (i < nCount)
            {
                string arg = args[i++];
                if (string.Equals(arg, "-topmost", StringComparison.OrdinalIgnoreCase))
                {
                    Topmost = true;
                }
                else if (string.Equals(arg, "-skip_intro", StringComparison.OrdinalIgnoreCase))
                {
                    SkipIntro = true;
                }
                else if (string.Equals(arg, "-skip_profiles", StringComparison.OrdinalIgnoreCase))
                {
                    SkipProfiles = true;
                }
                else if (string.Equals(arg, "-expert_mode", StringComparison.OrdinalIgnoreCase))
                {
                    ExpertMode = true;
                }
                else if (string.Equals(arg, "-media_path", StringComparison.OrdinalIgnoreCase))
                {
                    // An option given as the last argument has no value; it is ignored and the
                    // property keeps its previous value. The next element is taken even if it
                    // looks like an option, so "-media_path -topmost" sets MediaPath to the text
                    // -topmost and Topmost stays unchanged.
                    if (i < nCount)
                    {
                        MediaPath = args[i++];
                    }
                }
                else if (string.Equals(arg, "-media_subdir", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        MediaSubdir = args[i++];
                    }
                }
                else if (string.Equals(arg, "-device_path", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        DevicePath = args[i++];
                    }
                }
                else if (string.Equals(arg, "-primary_color", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        // When an option appears more than once, the later value replaces the
                        // earlier one, and each change raises a notification.
                        PrimaryColor = args[i++];
                    }
                }
                else if (string.Equals(arg, "-accent_color", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        AccentColor = args[i++];
                    }
                }
                else if (string.Equals(arg, "-dark_mode", StringComparison.OrdinalIgnoreCase))
                {
                    // -dark_mode, like -multiple_devices, is a switch and consumes no value.
                    DarkMode = true;
                }
                else if (string.Equals(arg, "-language", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        Language = args[i++];
                    }
                }
                else if (string.Equals(arg, "-default_profile", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        DefaultProfile = args[i++];
                    }
                }
                else if (string.Equals(arg, "-multiple_devices", StringComparison.OrdinalIgnoreCase))
                {
                    MultipleDevices = true;
                }
                else if (string.Equals(arg, "-relaunch_path", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        RelaunchPath = args[i++];
                    }
                }
                else if (string.Equals(arg, "-firmware_path", StringComparison.OrdinalIgnoreCase))
                {
                    if (i < nCount)
                    {
                        // When FirmwarePath names an existing directory, the firmware browse
                        // dialog always opens there.
                        FirmwarePath = args[i++];
                    }
                }
            }
        }
    }
}
