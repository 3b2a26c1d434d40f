using System.Collections.Generic;
using System.Linq;

namespace OneMouse.Core
{
    /// <summary>
    /// Cross-platform key code mapping. The wire format is the PC (Windows) Scan Code Set 1 scan plus an
    /// Extended flag that marks the E0-prefix keys (numpad-Enter, right Ctrl/Alt, Insert, etc.).
    /// </summary>
    public static class KeyMaps
    {
        /// <summary>A PC (Scan Code Set 1) key + whether it has the E0 extended prefix.</summary>
        public readonly record struct Pc(ushort Scan, bool Extended);

        /// <summary>
        /// mac (macOS virtual keycode) → PC key.
        /// </summary>
        private static readonly Dictionary<ushort, Pc> MacToPcMap = new()
        {
            // Printable letters (PC SCS1 scans differ from mac virtual keycodes)
            [0x00] = new Pc(0x1E, false),   // A
            [0x01] = new Pc(0x1F, false),   // S
            [0x02] = new Pc(0x20, false),   // D
            [0x03] = new Pc(0x21, false),   // F
            [0x04] = new Pc(0x23, false),   // H
            [0x05] = new Pc(0x22, false),   // G
            [0x06] = new Pc(0x2C, false),   // Z
            [0x07] = new Pc(0x2D, false),   // X
            [0x08] = new Pc(0x2E, false),   // C
            [0x09] = new Pc(0x2F, false),   // V
            [0x0A] = new Pc(0x56, false),   // ISO_Section
            [0x0B] = new Pc(0x30, false),   // B
            [0x0C] = new Pc(0x10, false),   // Q
            [0x0D] = new Pc(0x11, false),   // W
            [0x0E] = new Pc(0x12, false),   // E
            [0x0F] = new Pc(0x13, false),   // R
            [0x10] = new Pc(0x15, false),   // Y
            [0x11] = new Pc(0x14, false),   // T
            [0x12] = new Pc(0x02, false),   // 1
            [0x13] = new Pc(0x03, false),   // 2
            [0x14] = new Pc(0x04, false),   // 3
            [0x15] = new Pc(0x05, false),   // 4
            [0x16] = new Pc(0x07, false),   // 6
            [0x17] = new Pc(0x06, false),   // 5
            [0x18] = new Pc(0x0D, false),   // =
            [0x19] = new Pc(0x0A, false),   // 9
            [0x1A] = new Pc(0x08, false),   // 7
            [0x1B] = new Pc(0x0C, false),   // -
            [0x1C] = new Pc(0x09, false),   // 8
            [0x1D] = new Pc(0x0B, false),   // 0
            [0x1E] = new Pc(0x1B, false),   // ]
            [0x1F] = new Pc(0x18, false),   // O
            [0x20] = new Pc(0x16, false),   // U
            [0x21] = new Pc(0x1A, false),   // [
            [0x22] = new Pc(0x17, false),   // I
            [0x23] = new Pc(0x19, false),   // P

            [0x24] = new Pc(0x1C, false),   // Return
            [0x25] = new Pc(0x26, false),   // L
            [0x26] = new Pc(0x24, false),   // J
            [0x27] = new Pc(0x28, false),   // '
            [0x28] = new Pc(0x25, false),   // K
            [0x29] = new Pc(0x27, false),   // ;
            [0x2A] = new Pc(0x2B, false),   // \
            [0x2B] = new Pc(0x33, false),   // ,
            [0x2C] = new Pc(0x35, false),   // /
            [0x2D] = new Pc(0x31, false),   // N
            [0x2E] = new Pc(0x32, false),   // M
            [0x2F] = new Pc(0x34, false),   // .
            [0x30] = new Pc(0x0F, false),   // Tab
            [0x31] = new Pc(0x39, false),   // Space
            [0x32] = new Pc(0x29, false),   // `
            [0x33] = new Pc(0x0E, false),   // Delete
            [0x35] = new Pc(0x01, false),   // Escape
            [0x37] = new Pc(0x1D, false),   // Left Command → Left Ctrl

            [0x36] = new Pc(0x1D, true),    // Right Command → Right Ctrl (E0-prefixed)
            [0x3B] = new Pc(0x5B, true),    // Left Control → Left Windows (E0-prefixed)
            [0x3E] = new Pc(0x5C, true),    // Right Control → Right Windows (E0-prefixed)
            [0x3A] = new Pc(0x38, false),   // Left Option → Left Alt
            [0x3D] = new Pc(0x38, true),    // Right Option → Right Alt (E0-prefixed)
            [0x38] = new Pc(0x2A, false),   // Left Shift
            [0x3C] = new Pc(0x36, false),   // Right Shift
            [0x39] = new Pc(0x3A, false),   // Caps Lock

            // Numpad block
            [0x41] = new Pc(0x53, false),   // keypad decimal
            [0x43] = new Pc(0x37, false),   // keypad multiply
            [0x45] = new Pc(0x4E, false),   // keypad plus
            [0x47] = new Pc(0x45, false),   // keypad clear → Num Lock
            [0x4B] = new Pc(0x35, true),    // keypad divide
            [0x4C] = new Pc(0x1C, true),    // keypad enter
            [0x4E] = new Pc(0x4A, false),   // keypad minus
            [0x52] = new Pc(0x52, false),   // kp_0
            [0x53] = new Pc(0x4F, false),   // kp_1
            [0x54] = new Pc(0x50, false),   // kp_2
            [0x55] = new Pc(0x51, false),   // kp_3
            [0x56] = new Pc(0x4B, false),   // kp_4
            [0x57] = new Pc(0x4C, false),   // kp_5
            [0x58] = new Pc(0x4D, false),   // kp_6
            [0x59] = new Pc(0x47, false),   // kp_7
            [0x5B] = new Pc(0x48, false),   // kp_8
            [0x5C] = new Pc(0x49, false),   // kp_9

            // F-keys (mac VKs are not in F-key order; go by VK)
            [0x7A] = new Pc(0x3B, false),   // F1
            [0x78] = new Pc(0x3C, false),   // F2
            [0x63] = new Pc(0x3D, false),   // F3
            [0x76] = new Pc(0x3E, false),   // F4
            [0x60] = new Pc(0x3F, false),   // F5
            [0x61] = new Pc(0x40, false),   // F6
            [0x62] = new Pc(0x41, false),   // F7
            [0x64] = new Pc(0x42, false),   // F8
            [0x65] = new Pc(0x43, false),   // F9
            [0x6D] = new Pc(0x44, false),   // F10
            [0x67] = new Pc(0x57, false),   // F11
            [0x6F] = new Pc(0x58, false),   // F12

            // Extended navigation cluster (Insert/Delete/Home/End/PgUp/PgDn must NOT go to numpad digits)
            [0x72] = new Pc(0x52, true),    // Help → PC Insert
            [0x73] = new Pc(0x47, true),    // Home → PC Home
            [0x74] = new Pc(0x49, true),    // Page Up
            [0x75] = new Pc(0x53, true),    // Forward Delete → PC Delete
            [0x77] = new Pc(0x4F, true),    // End → PC End
            [0x79] = new Pc(0x51, true),    // Page Down
            [0x7B] = new Pc(0x4B, true),    // Left
            [0x7C] = new Pc(0x4D, true),    // Right
            [0x7D] = new Pc(0x50, true),    // Down
            [0x7E] = new Pc(0x48, true),    // Up

            // Media keys
            [0x48] = new Pc(0x30, true),    // Volume Up
            [0x49] = new Pc(0x2E, true),    // Volume Down
            [0x4A] = new Pc(0x20, true),    // Mute
        };

        /// <summary>
        /// Reverse: PC (Scan Code Set 1) → mac virtual keycode. When several mac keycodes map to the same
        /// PC key, the first one wins. Unmapped keys return null.
        /// </summary>
        private static readonly Dictionary<Pc, ushort> PcToMacMap = MacToPcMap
            .GroupBy(kv => kv.Value)
            .ToDictionary(g => g.Key, g => g.First().Key);

        /// <summary>Returns the PC (SCS1 scan, extended) or null if this mac keycode has no PC analog.</summary>
        public static Pc? MacToPc(ushort macKey) =>
            MacToPcMap.TryGetValue(macKey, out var pc) ? pc : null;

        /// <summary>
        /// Returns the mac virtual keycode for a PC (SCS1 scan, extended) or null.
        /// Extended=true matches E0-prefixed variants (right Ctrl/Alt, numpad enter, etc.) —
        /// some entries differ from basic scans (e.g. extended kp_4 is Left arrow, not numpad 4).
        /// </summary>
        public static ushort? PcToMac(ushort scan, bool extended)
        {
            // Pc is a record struct, so lookups match on both Scan and Extended. The same scan can
            // name two different mac keys depending on the E0 flag: plain 0x52 is kp_0 (mac 0x52),
            // while E0 0x52 is Help (mac 0x72).
            var key = new Pc(scan, extended);
            // The exact match is tried first, so an E0 key that has its own entry never lands on
            // the plain key with the same scan. Only extended input falls back. E0 0x37 has no
            // entry, so it resolves through plain 0x37 to keypad multiply (mac 0x43). A plain 0x5B
            // has no entry and returns null, even though E0 0x5B maps to Left Control (mac 0x3B).
            if (PcToMacMap.TryGetValue(key, out var macKey)) return macKey;
            // Fallback: unextended lookup if not found (e.g. standalone scan sent by a non-mac host).
            return extended && PcToMacMap.TryGetValue(new Pc(scan, false), out macKey) ? macKey : null;
        }

        /// <summary>
        /// Returns the Linux evdev key code (KEY_* from linux/input-event-codes.h) for a PC key, or null.
        /// Basic SCS1 scans 0x01–0x58 are identical to the evdev codes; E0-prefixed keys are mapped one by one.
        /// </summary>
        public static ushort? PcToLinux(ushort scan, bool extended)
        {
            // Without E0 the scan is returned unchanged as the evdev code, e.g. 0x1E (A) gives 30
            // and 0x58 (F12) gives 88. Zero and anything above 0x58 return null.
            if (!extended) return (scan >= 0x01 && scan <= 0x58) ? scan : null;
            // Unlike PcToMac, there is no fallback to the plain scan here: any E0 scan not listed
            // returns null, even when its plain scan is in range. The list also covers E0 scans
            // that MacToPc never emits, such as 0x37 and 0x5D.
            return scan switch
            {
                0x1C => 96,   // kpenter
                0x1D => 97,   // rightctrl
                0x35 => 98,   // kpslash
                0x37 => 99,   // sysrq
                0x38 => 100,  // rightalt
                0x47 => 102,  // home
                0x48 => 103,  // up
                0x49 => 104,  // pageup
                0x4B => 105,  // left
                0x4D => 106,  // right
                0x4F => 107,  // end
                0x50 => 108,  // down
                0x51 => 109,  // pagedown
                0x52 => 110,  // insert
                0x53 => 111,  // del
                0x5B => 125,  // left super
                0x5C => 126,  // right super
                0x5D => 127,  // compose (Menu)
                0x20 => 113,  // mute
                0x2E => 114,  // volumedown
                0x30 => 115,  // volumeup
                _ => null
            };
        }
    }
}
