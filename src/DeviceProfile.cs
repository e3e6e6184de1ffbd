/*
 * Reads device calibration from a key=value file beside the executable. Anything missing,
 * unreadable or out of range keeps the defaults of 40 units, zero offset and no mirroring.
 */
using System;
using System.Globalization;
using System.IO;

namespace BriveNix {
    // The INI supplies HPGL placement and origin calibration.
    internal sealed class DeviceProfile {
        /// <summary>
        /// Hpgl multiplies both the output size and the offsets by this to get device coordinates.
        /// </summary>
        public double Units = 40;
        public double OffsetX, OffsetY;
        public bool MirrorX, MirrorY;

        private static string SettingsPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-test.ini"); } }

        public static DeviceProfile Load() {
            var profile = new DeviceProfile();
            try {
                foreach (var line in File.ReadAllLines(SettingsPath)) {
                    // The split happens at the first '=' only. Keys must match exactly, with no
                    // trimming or case folding.
                    var pair = line.Split(new[] { '=' }, 2);
                    if (pair.Length != 2) continue;
                    double value;
                    bool ok = double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                    switch (pair[0]) {
                        // Values that fail to parse or fall outside the range are ignored. A later
                        // line for the same key overrides an earlier one.
                        case "units": if (ok && value >= 1 && value <= 1000) profile.Units = value; break;
                        case "offset_x": if (ok && value >= 0 && value <= 5000) profile.OffsetX = value; break;
                        case "offset_y": if (ok && value >= 0 && value <= 5000) profile.OffsetY = value; break;
                        // Mirroring turns on only when the value is exactly "1".
                        case "mirror_x": profile.MirrorX = pair[1] == "1"; break;
                        case "mirror_y": profile.MirrorY = pair[1] == "1"; break;
                    }
                }
            } catch (IOException) {
                // First run or unreadable settings keep the factory calibration.
            } catch (UnauthorizedAccessException) {
            }
            return profile;
        }
    }
}
