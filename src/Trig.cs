using System;
using UnityEngine;

namespace ControllerSupport
{
    // DualSense adaptive trigger effect blocks, eleven bytes each: a mode byte, then its parameters.
    // Positions, forces and amplitudes come in on a 0..255 scale, frequencies in Hz.
    internal static class Trig
    {
        // Continuous resistance from the start position on.
        public static void Resist(byte[] block, int start, int force)
        {
            if (Off(block, force)) return;
            block[0] = 0x01;
            block[1] = (byte)Mathf.Clamp(start, 0, 255);
            block[2] = (byte)Mathf.Clamp(force, 0, 255);
        }

        // A wall between two zones that gives way like a gun's trigger break.
        public static void Weapon(byte[] block, int start, int end, int force)
        {
            if (Off(block, force)) return;
            int s = Mathf.Clamp(Zone(start), 2, 7);
            int e = Mathf.Clamp(Zone(end), s + 1, 8);
            int zones = (1 << s) | (1 << e);
            block[0] = 0x25;
            block[1] = (byte)zones; block[2] = (byte)(zones >> 8);
            block[3] = (byte)(Level(force) - 1);
        }

        // Vibration at the given frequency from the start position to the end of travel.
        public static void Vibrate(byte[] block, int frequency, int amplitude, int start)
        {
            if (Off(block, Math.Min(frequency, amplitude))) return;
            int s = Mathf.Clamp(Zone(start), 0, 9), a = Level(amplitude);
            int zones = 0; uint amps = 0;
            for (int z = s; z <= 9; z++) { zones |= 1 << z; amps |= (uint)(a - 1) << (3 * z); }
            block[0] = 0x26;
            block[1] = (byte)zones; block[2] = (byte)(zones >> 8);
            for (int i = 0; i < 4; i++) block[3 + i] = (byte)(amps >> (8 * i));
            block[9] = (byte)Mathf.Clamp(frequency, 0, 255);
        }

        // Clears the block; a zero value leaves it as the off effect.
        static bool Off(byte[] block, int value)
        {
            Array.Clear(block, 0, block.Length);
            if (value > 0) return false;
            block[0] = 0x05;
            return true;
        }

        // Ten zones over the trigger's travel.
        static int Zone(int pos) { return Mathf.RoundToInt(pos * 9f / 255f); }

        // Force or amplitude on the effects' 1..8 scale.
        static int Level(int v) { return Mathf.Clamp(Mathf.RoundToInt(v * 8f / 255f), 1, 8); }
    }
}
