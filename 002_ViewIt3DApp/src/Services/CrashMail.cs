/*
 * Packs a crash report folder into a zip in the temp directory and offers it to the user's mail
 * client. Send builds the subject and body, then asks Mapi to open a prefilled compose window
 * through MAPISendMailW. Mapi copies the recipient and attachment descriptors into unmanaged
 * memory and frees them afterwards. If MAPI returns anything other than 0 or 1, Send selects the
 * zip in Explorer and opens a mailto link instead. Every outcome also returns the zip path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ViewIt3D.Core.Services;

namespace ViewIt3D.App.Services;

/// Steckt den gemeldeten Absturz in eine Mail an `<Address>`, mit als .zip eingepackter
/// Absturzakte. Über MAPI öffnet sich das Mail-Fenster des Mailprogramms mit angehängter Datei;
/// gesendet wird erst, wenn der Nutzer selbst auf Absenden klickt. Klappt MAPI nicht, zeigt der
/// Explorer die Datei und eine `mailto:`-Mail wird geöffnet.
internal static class CrashMail
{
    public const string Address = "crash@vendor.example";
    private const string DeveloperUser = "devuser";

    private const int MAPI_LOGON_UI = 0x1;
    private const int MAPI_DIALOG = 0x8;

    /// Nur für Nutzer, die nicht selbst der Entwickler sind.
    public static bool IsOffered =>
        Address.Length > 0 && !Environment.UserName.Equals(DeveloperUser, StringComparison.OrdinalIgnoreCase);

    public static (Outcome Outcome, string Zip) Send(CrashReport report, IntPtr owner)
    {
        // The name comes from the report folder's last segment, so a folder named abc gives
        // ViewIt3D-Absturz-abc.zip, and zipping the same report again targets the same path.
        var zip = Path.Combine(Path.GetTempPath(), $"ViewIt3D-Absturz-{Path.GetFileName(report.Folder)}.zip");
        CrashStore.Zip(report.Folder, zip);

        var subject = $"VIEW IT 3D Absturzbericht {report.Time:yyyy-MM-dd HH:mm}";
        // The body ends on an open prompt line, leaving room for the user to type what they were
        // doing.
        var body = $"{CrashStore.KindText(report.Kind)} am {report.Time:yyyy-MM-dd HH:mm:ss}\r\n" +
                   $"{report.Build}\r\n{report.Place}\r\n\r\nWas ich gerade gemacht habe:\r\n";

        var code = Mapi(owner, subject, body, zip);
        // Only 0 and 1 are treated as answers from MAPI; every other code, including the -1 that
        // Mapi returns for caught exceptions, falls through to the manual path.
        if (code == 0) return (Outcome.Handed, zip);
        if (code == 1) return (Outcome.Cancelled, zip);

        // MAPI nicht verfügbar oder fehlgeschlagen: Datei im Explorer zeigen, mailto mit vorbereitetem Text.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{zip}\"") { UseShellExecute = false });
        // A mailto link cannot carry attachments, so the text asks the user to attach the file
        // that Explorer shows.
        var fallback = body + $"\r\n(Bitte die Datei {Path.GetFileName(zip)} anhängen, der Explorer zeigt sie.)";
        // Escaping the subject and body keeps spaces, line breaks and ampersands from breaking the
        // query string.
        Process.Start(new ProcessStartInfo($"mailto:{Address}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(fallback)}") { UseShellExecute = true });
        return (Outcome.Manual, zip);
    }

    private static int Mapi(IntPtr owner, string subject, string body, string attachment)
    {
        // Both pointers start at zero so the finally block releases only blocks that were actually
        // allocated.
        IntPtr recip = IntPtr.Zero, file = IntPtr.Zero;
        try
        {
            recip = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDesc>());
            Marshal.StructureToPtr(new MapiRecipDesc { RecipClass = 1, Name = Address, Address = $"SMTP:{Address}" }, recip, false);
            file = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>());
            Marshal.StructureToPtr(new MapiFileDesc { Position = -1, PathName = attachment, FileName = Path.GetFileName(attachment) }, file, false);
            // The runtime marshals the message itself by ref; only the recipient and file
            // descriptors it points to are allocated by hand.
            var message = new MapiMessage { Subject = subject, NoteText = body, RecipCount = 1, Recips = recip, FileCount = 1, Files = file };
            return MAPISendMailW(IntPtr.Zero, owner, ref message, MAPI_DIALOG | MAPI_LOGON_UI, 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or System.Runtime.InteropServices.SEHException)
        { return -1; }
        finally
        {
            // DestroyStructure frees the unmanaged string copies inside the block before
            // FreeHGlobal releases the block itself.
            if (recip != IntPtr.Zero) { Marshal.DestroyStructure<MapiRecipDesc>(recip); Marshal.FreeHGlobal(recip); }
            if (file != IntPtr.Zero) { Marshal.DestroyStructure<MapiFileDesc>(file); Marshal.FreeHGlobal(file); }
        }
    }

    public enum Outcome { Handed, Cancelled, Manual }

    /// <summary>
    /// The Unicode entry point matches the structs' CharSet, so every string is passed as UTF-16.
    /// </summary>
    [DllImport("mapi32.dll", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMailW(IntPtr session, IntPtr owner, ref MapiMessage message, int flags, int reserved);

    /// <summary>
    /// Sequential layout means field order and types must match the native MAPI structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessage
    {
        public int Reserved;
        public string Subject;
        public string NoteText;
        public string MessageType;
        public string DateReceived;
        public string ConversationId;
        public int Flags;
        public IntPtr Originator;
        public int RecipCount;
        public IntPtr Recips;
        public int FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiRecipDesc
    {
        public int Reserved;
        public int RecipClass;
        public string Name;
        public string Address;
        public int EntryIdSize;
        public IntPtr EntryId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDesc
    {
        public int Reserved;
        public int Flags;
        public int Position;
        public string PathName;
        public string FileName;
        public IntPtr FileType;
    }
}
