/*
 * Watches up to four XInput controllers on background threads and ends the current session when
 * Back and Start become pressed together. Start probes the DLL once before spawning the threads.
 * Each thread polls its slot forever and reacts to the press itself, not to the buttons staying
 * held. Ending goes through the shared GameProfile.I_GameHandler and does not wait for the game to
 * exit.
 */
using Nucleus.Coop.Host;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Nucleus.Gaming.Coop.InputManagement.Gamepads
{
    /// <summary>Polls the XInput pads; Back and Start held together end the running session.</summary>
    public static class GamepadThreads
    {
        private const int ButtonStart = 0x0010;
        private const int ButtonBack = 0x0020;

        /// <summary>Starts one polling thread a slot; false when XInput 1.4 (Windows 8 and later) is missing.</summary>
        public static bool Start()
        {
            try
            {
                XInputState state;
                // This call on slot 0 only checks that the DLL and its entry point load; its
                // result is ignored.
                XInputGetState(0, out state);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }

            // One thread for each XInput user slot, 0 to 3.
            for (var slot = 0; slot < 4; slot++)
            {
                new Thread(Poll) { IsBackground = true, Name = "Gamepad " + slot }.Start(slot);
            }

            return true;
        }

        private static void Poll(object slot)
        {
            var held = false;
            while (true)
            {
                XInputState state;
                // A zero return means a controller is present and its state was read; any other
                // return is treated as nothing pressed.
                bool connected = XInputGetState((int)slot, out state) == 0;
                bool both = connected && (state.Buttons & (ButtonBack | ButtonStart)) == (ButtonBack | ButtonStart);
                // Only the change to both pressed counts. E.g. frames pressed, pressed, released,
                // pressed end the session on the first and fourth frames.
                if (both && !held)
                {
                    EndSession();
                }

                held = both;
                // Empty slots are polled less often.
                Thread.Sleep(connected ? 50 : 1000);
            }
        }

        private static void EndSession()
        {
            // Read once, so a change to the slot between the check and End does not matter.
            IGameHandler handler = GameProfile.I_GameHandler;
            if (handler == null || handler.HasEnded)
            {
                return;
            }

            try
            {
                HostLog.Info("Back + Start on a gamepad: ending the session.");
                // false, so the polling thread does not block while the game exits.
                handler.End(false);
            }
            catch (Exception ex)
            {
                HostLog.Error("Ending the session from a gamepad failed.", ex);
            }
        }

        [DllImport("xinput1_4.dll")]
        private static extern int XInputGetState(int userIndex, out XInputState state);

        /// <summary>
        /// The native call fills this struct directly, so its fields must keep XINPUT_STATE's order
        /// and sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XInputState
        {
            public uint PacketNumber;
            public ushort Buttons;
            public byte LeftTrigger;
            public byte RightTrigger;
            public short ThumbLX;
            public short ThumbLY;
            public short ThumbRX;
            public short ThumbRY;
        }
    }
}
