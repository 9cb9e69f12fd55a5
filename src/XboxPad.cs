/*
 * Reads and drives an Xbox pad through XInput. XInput.Get fills the native state struct for one
 * slot, and Poll turns it into PadState values. Apply converts Feedback into motor speeds and
 * sends them only when they change. Failures, including a missing XInput library, are swallowed,
 * so an unreachable pad simply polls as absent.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace ControllerSupport
{
    internal static class XInput
    {
        [DllImport("xinput1_4.dll")] static extern int XInputGetState(int i, out State s);
        [DllImport("xinput1_4.dll")] public static extern int XInputSetState(int i, ref Vibration v);

        /// <summary>
        /// Field order must match XINPUT_STATE and XINPUT_VIBRATION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct State
        {
            public uint PacketNumber;
            public ushort Buttons;
            public byte LeftTrigger, RightTrigger;
            public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct Vibration { public ushort LeftMotorSpeed, RightMotorSpeed; }

        /// <summary>
        /// False for an empty slot, or when XInput can't be loaded.
        /// </summary>
        public static bool Get(int i, out State s)
        {
            s = new State();
            // XInputGetState returns 0 on success and an error code for an empty slot; the catch
            // covers the library or entry point failing to load.
            try { return XInputGetState(i, out s) == 0; } catch (Exception) { return false; }
        }
    }

    // An Xbox pad in one of the four XInput slots.
    internal class XboxPad : IPad
    {
        readonly int slot;
        /// <summary>
        /// -1 is never a sent speed, so the first Apply always reaches the motors.
        /// </summary>
        int lastLow = -1, lastHigh = -1;

        // XINPUT_STATE button bits, in Btn order up to DRight.
        static readonly int[] Bits = { 0x1000, 0x2000, 0x4000, 0x8000, 0x0100, 0x0200, 0, 0,
            0x0020, 0x0010, 0x0040, 0x0080, 0x0001, 0x0002, 0x0004, 0x0008 };

        public XboxPad(int slot) { this.slot = slot; }

        public string Name { get { return "Xbox controller"; } }
        public PadKind Kind { get { return PadKind.Xbox; } }

        public bool Poll(PadState s)
        {
            XInput.State x;
            if (!XInput.Get(slot, out x)) return false;
            s.LX = Stick(x.ThumbLX); s.LY = Stick(x.ThumbLY); s.RX = Stick(x.ThumbRX); s.RY = Stick(x.ThumbRY);
            s.LT = x.LeftTrigger / 255f; s.RT = x.RightTrigger / 255f;
            // Bits has 16 entries, so only Down[0] to Down[15] are written; the zero masks at 6
            // and 7 keep those slots always up.
            for (int i = 0; i < Bits.Length; i++) s.Down[i] = (x.Buttons & Bits[i]) != 0;
            return true;
        }

        /// <summary>
        /// Divides by 32767, so -32768 gives about -1.00003, which the clamp brings to -1; 16384
        /// gives 0.5.
        /// </summary>
        static float Stick(short v) { return Mathf.Clamp(v / 32767f, -1f, 1f); }

        /// <summary>
        /// Sends the motors only when either changed.
        /// </summary>
        public void Apply(Feedback f)
        {
            // Low 0.5 becomes 32767; values outside 0 to 1 are clamped first, so the ushort casts
            // in Rumble cannot wrap.
            int low = (int)(Mathf.Clamp01(f.Low) * 65535), high = (int)(Mathf.Clamp01(f.High) * 65535);
            if (low == lastLow && high == lastHigh) return;
            lastLow = low; lastHigh = high;
            Rumble(low, high);
        }

        public void Close() { Rumble(0, 0); }

        void Rumble(int low, int high)
        {
            var v = new XInput.Vibration { LeftMotorSpeed = (ushort)low, RightMotorSpeed = (ushort)high };
            try { XInput.XInputSetState(slot, ref v); } catch (Exception) { }
        }
    }
}
