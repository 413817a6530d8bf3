/*
 * Windows API declarations used by the agent (user32, gdi32, kernel32, advapi32, wtsapi32, userenv,
 * sas, dwmapi, msvcrt), with the structs and constants the callers name, plus a few helpers that
 * never throw. Wide-string functions name their W entry point explicitly. Off Windows, Mono maps
 * these DLLs to the stand-in in stubs/win32 (see Zentatra-Agent.exe.config there).
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

#pragma warning disable 649 // interop struct fields are filled by Windows or left zero

namespace Zentatra
{
    internal static class Natif
    {
        // ---------------------------------------------------------------
        //  Helpers (no throw)
        // ---------------------------------------------------------------

        /// <summary>Per-monitor v2 DPI awareness, or system-wide on older Windows.</summary>
        public static void ActiverDpi()
        {
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }
            try { SetProcessDPIAware(); } catch { }
        }

        /// <summary>Pixels per logical unit of the window's monitor (1 when unknown).</summary>
        public static float Echelle(IntPtr hwnd)
        {
            try { uint dpi = GetDpiForWindow(hwnd); if (dpi > 0) return dpi / 96f; } catch { }
            return 1f;
        }

        /// <summary>Dark title bar; with mica, Mica backdrop and rounded corners. True when the system applied both.</summary>
        public static bool HabillerFenetre(IntPtr hwnd, bool popup, bool mica)
        {
            try
            {
                int v = 1;
                DwmSetWindowAttribute(hwnd, 20, ref v, 4);          // DWMWA_USE_IMMERSIVE_DARK_MODE
                if (!mica) return false;
                v = popup ? 3 : 2;                                   // DWMSBT_TRANSIENTWINDOW : DWMSBT_MAINWINDOW
                int fond = DwmSetWindowAttribute(hwnd, 38, ref v, 4); // DWMWA_SYSTEMBACKDROP_TYPE
                v = 2;                                               // DWMWCP_ROUND
                int coins = DwmSetWindowAttribute(hwnd, 33, ref v, 4); // DWMWA_WINDOW_CORNER_PREFERENCE
                return fond == 0 && coins == 0;
            }
            catch { return false; }
        }

        /// <summary>Hides the window from screen capture (WDA_EXCLUDEFROMCAPTURE).</summary>
        public static void ExclureDeLaCapture(IntPtr hwnd)
        {
            try { SetWindowDisplayAffinity(hwnd, 0x11); } catch { }
        }

        /// <summary>Same, falling back to WDA_MONITOR (black in captures) when refused.</summary>
        public static void ExclureDeLaCaptureStrict(IntPtr hwnd)
        {
            try { if (!SetWindowDisplayAffinity(hwnd, 0x11)) SetWindowDisplayAffinity(hwnd, 1); } catch { }
        }

        /// <summary>Topmost, without moving, resizing or activating.</summary>
        public static void AuDessus(IntPtr hwnd)
        {
            try { SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x13 /* NOSIZE|NOMOVE|NOACTIVATE */); } catch { }
        }

        /// <summary>Starts a native window drag, as if the title bar were pressed.</summary>
        public static void Deplacer(IntPtr hwnd)
        {
            try { ReleaseCapture(); SendMessage(hwnd, 0xA1 /* WM_NCLBUTTONDOWN */, new IntPtr(2) /* HTCAPTION */, IntPtr.Zero); } catch { }
        }

        /// <summary>Display device name (\\.\DISPLAY1) → name of its monitor. Never null.</summary>
        public static Dictionary<string, string> NomsEcrans()
        {
            var noms = new Dictionary<string, string>();
            try
            {
                var a = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
                for (uint i = 0; EnumDisplayDevices(null, i, ref a, 0); i++)
                {
                    var m = new DISPLAY_DEVICE { cb = a.cb };
                    if (EnumDisplayDevices(a.DeviceName, 0, ref m, 0) && !string.IsNullOrEmpty(m.DeviceString))
                        noms[a.DeviceName] = m.DeviceString;
                }
            }
            catch { }
            return noms;
        }

        /// <summary>Enables a privilege (e.g. SeShutdownPrivilege) on the process token.</summary>
        public static void ActiverPrivilege(string nom)
        {
            try
            {
                IntPtr jeton;
                if (!OpenProcessToken(GetCurrentProcess(), 0x28 /* ADJUST_PRIVILEGES|QUERY */, out jeton)) return;
                try
                {
                    var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = 2 /* SE_PRIVILEGE_ENABLED */ };
                    if (LookupPrivilegeValue(null, nom, out tp.Luid))
                        AdjustTokenPrivileges(jeton, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
                finally { CloseHandle(jeton); }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        //  user32
        // ---------------------------------------------------------------
        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinite);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr apres, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplayDevices(string device, uint i, ref DISPLAY_DEVICE d, uint flags);

        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool FlashWindow(IntPtr hwnd, bool inverser);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UpdateLayeredWindowIndirect(IntPtr hwnd, ref UPDATELAYEREDWINDOWINFO info);
        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);
        [DllImport("user32.dll")]
        public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hIcon, int cx, int cy, uint etape, IntPtr hbr, uint flags);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool LockWorkStation();
        [DllImport("user32.dll", SetLastError = true)] public static extern bool ExitWindowsEx(uint flags, uint raison);

        // Input injection and input desktop (Hote, Bureau).
        [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool SetThreadDesktop(IntPtr hDesktop);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool CloseDesktop(IntPtr hDesktop);
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetUserObjectInformationW")]
        public static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, byte[] pvInfo, int nLength, out int lpnLengthNeeded);

        // ---------------------------------------------------------------
        //  gdi32, dwmapi, msvcrt
        // ---------------------------------------------------------------
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);

        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int valeur, int taille);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int memcmp(IntPtr a, IntPtr b, nuint n);

        // ---------------------------------------------------------------
        //  kernel32, advapi32
        // ---------------------------------------------------------------
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] public static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] public static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string existant, string nouveau, uint flags);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenSCManager(string machine, string baseDonnees, uint acces);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenService(IntPtr scm, string nom, uint acces);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateService(IntPtr scm, string nom, string nomAffiche, uint acces, uint type, uint demarrage,
            uint controleErreur, string chemin, string groupe, IntPtr tag, string dependances, string compte, string motDePasse);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode)]
        public static extern bool ChangeServiceConfig2(IntPtr svc, uint niveau, ref SERVICE_DESCRIPTION info);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode)]
        public static extern bool ChangeServiceConfig2(IntPtr svc, uint niveau, ref SERVICE_FAILURE_ACTIONS info);
        [DllImport("advapi32.dll", SetLastError = true)] public static extern bool CloseServiceHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)] public static extern bool DeleteService(IntPtr svc);
        [DllImport("advapi32.dll", SetLastError = true)] public static extern bool OpenProcessToken(IntPtr processus, uint acces, out IntPtr jeton);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr jeton, uint acces, IntPtr attributs, int niveau, int type, out IntPtr nouveau);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetTokenInformation(IntPtr jeton, int classe, ref uint valeur, uint taille);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessAsUser(IntPtr jeton, string application, string ligne, IntPtr attrProcessus, IntPtr attrFil,
            bool heriter, uint flags, IntPtr environnement, string dossier, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "InitiateSystemShutdownExW", CharSet = CharSet.Unicode)]
        public static extern bool InitiateSystemShutdownEx(string machine, string message, uint delai, bool forcer, bool redemarrer, uint raison);
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode)]
        static extern bool LookupPrivilegeValue(string systeme, string nom, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr jeton, bool toutDesactiver, ref TOKEN_PRIVILEGES nouveaux, int taille, IntPtr anciens, IntPtr tailleRetour);

        // ---------------------------------------------------------------
        //  wtsapi32, userenv, sas
        // ---------------------------------------------------------------
        [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSQuerySessionInformationW")]
        public static extern bool WTSQuerySessionInformation(IntPtr serveur, int session, int classe, out IntPtr tampon, out int octets);
        [DllImport("wtsapi32.dll")] public static extern void WTSFreeMemory(IntPtr memoire);
        [DllImport("wtsapi32.dll", SetLastError = true)] public static extern bool WTSQueryUserToken(uint session, out IntPtr jeton);
        [DllImport("wtsapi32.dll", SetLastError = true)] public static extern bool WTSLogoffSession(IntPtr serveur, int session, bool attendre);

        [DllImport("userenv.dll", SetLastError = true)] public static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr jeton, bool heriter);
        [DllImport("userenv.dll", SetLastError = true)] public static extern bool DestroyEnvironmentBlock(IntPtr env);
        [DllImport("userenv.dll", SetLastError = true, EntryPoint = "GetUserProfileDirectoryW", CharSet = CharSet.Unicode)]
        public static extern bool GetUserProfileDirectory(IntPtr jeton, StringBuilder dossier, ref int taille);

        [DllImport("sas.dll")] public static extern void SendSAS(bool commeUtilisateur);

        // ---------------------------------------------------------------
        //  Constants
        // ---------------------------------------------------------------
        public const int CURSOR_SHOWING = 1;
        public const uint DI_NORMAL = 3;
        public const uint DELETE = 0x10000, MAXIMUM_ALLOWED = 0x02000000, TOKEN_ALL_ACCESS = 0xF01FF;
        public const uint SC_MANAGER_ALL_ACCESS = 0xF003F, SERVICE_ALL_ACCESS = 0xF01FF, SERVICE_WIN32_OWN_PROCESS = 0x10,
            SERVICE_AUTO_START = 2, SERVICE_ERROR_NORMAL = 1, SERVICE_CONFIG_DESCRIPTION = 1, SERVICE_CONFIG_FAILURE_ACTIONS = 2,
            SC_ACTION_RESTART = 1;
        public const uint SHTDN_REASON_MAJOR_APPLICATION = 0x40000, SHTDN_REASON_FLAG_PLANNED = 0x80000000;
        public const uint MOVEFILE_DELAY_UNTIL_REBOOT = 4, CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x08000000;
        public const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
        public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1, MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4,
            MOUSEEVENTF_RIGHTDOWN = 0x8, MOUSEEVENTF_RIGHTUP = 0x10, MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40,
            MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000,
            KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;
        public const int UOI_NAME = 2;

        // ---------------------------------------------------------------
        //  Structs (C# structs are sequential by default, as in Windows x64)
        // ---------------------------------------------------------------
        public struct POINT { public int X, Y; }
        public struct SIZE { public int cx, cy; public SIZE(int l, int h) { cx = l; cy = h; } }
        public struct RECT { public int Left, Top, Right, Bottom; }
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        public struct BITMAPINFOHEADER
        {
            public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant;
        }

        public struct UPDATELAYEREDWINDOWINFO
        {
            public int cbSize; public IntPtr hdcDst, pptDst, psize, hdcSrc, pptSrc;
            public uint crKey; public IntPtr pblend; public uint dwFlags; public IntPtr prcDirty;
        }

        public struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public POINT pt; }
        public struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb; public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        public struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SERVICE_DESCRIPTION { public string lpDescription; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SERVICE_FAILURE_ACTIONS { public uint dwResetPeriod; public string lpRebootMsg, lpCommand; public int cActions; public IntPtr lpsaActions; }

        public struct SC_ACTION { public uint Type, Delay; }

        public struct INPUT { public uint type; public INPUTUNION u; }
        [StructLayout(LayoutKind.Explicit)] public struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        // LUID_AND_ATTRIBUTES is 4-byte aligned: the 8-byte LUID sits at offset 4.
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public long Luid; public uint Attributes; }
    }
}
