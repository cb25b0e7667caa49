/*
 * Reads, validates and installs an offline licence token tied to this machine's hardware. The
 * constructor reads public key text from an embedded resource. Validation passes a token, that key
 * and the current time to OfflineLicense.Read, then accepts the licence only if the machine code
 * recomputed now matches the stored one and the expiry is still ahead. The machine code comes from
 * the WMI system product UUID, falling back to the baseboard serial, with placeholder values
 * rejected. Import validates a file before copying it into place through a temporary file.
 */
using System;
using System.IO;
using System.Security;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using SwDxfExport.Core;

namespace SwDxfExport.UI;

internal sealed class LicenseService
{
    private readonly string path;
    private readonly string publicModulus;

    public LicenseService(string folder)
    {
        path = Path.Combine(folder, "license.lic");
        using var stream = typeof(LicenseService).Assembly.GetManifestResourceStream("SwDxfExport.LicensePublicKey");
        if (stream is not null)
        {
            using var reader = new StreamReader(stream);
            publicModulus = reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Returns null when no licence file exists, when the token fails validation, or when a file
    /// error occurs; file errors are logged, not thrown.
    /// </summary>
    public OfflineLicense? ReadInstalled()
    {
        try
        {
            return File.Exists(path) ? Validate(ReadFile(path)) : null;
        }
        catch (Exception error) when (IsFileError(error))
        {
            TraceLog.Current.Warning(WindowText.Get("LicenseReadError"), error.ToString());
            return null;
        }
    }

    /// <summary>
    /// Unlike ReadInstalled, this lets file errors reach the caller. An invalid token leaves the
    /// installed file untouched. A valid one is first written to a uniquely named temporary file
    /// beside the target, so it is complete before it takes the target name.
    /// </summary>
    public OfflineLicense? Import(string file)
    {
        var token = ReadFile(file);
        var license = Validate(token);
        if (license is null)
        {
            return null;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryFile = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryFile, token);
            if (File.Exists(path))
            {
                // File.Move cannot overwrite an existing file in .NET Framework, so File.Replace
                // swaps in the new token; null means no backup copy is kept.
                File.Replace(temporaryFile, path, null);
            }
            else
            {
                File.Move(temporaryFile, path);
            }
        }
        finally
        {
            // Removes the temporary file when the replace or move did not consume it, for example
            // after a failed write.
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
        }

        return license;
    }

    /// <summary>
    /// Prefers the UUID and falls back to the board serial only when no usable UUID is found.
    /// </summary>
    public string? ReadMachineCode() => ReadMachineCode("uuid") ?? ReadMachineCode("board");

    private OfflineLicense? Validate(string token)
    {
        var license = OfflineLicense.Read(token, publicModulus, DateTimeOffset.UtcNow);
        if (license is null)
        {
            return null;
        }

        // The text before the first dot picks which hardware value is read again: "uuid" reads the
        // UUID, and any other prefix reads the board serial. The recomputed code must equal the
        // stored one exactly.
        var source = license.MachineCode.Split('.')[0];
        return license.MachineCode == ReadMachineCode(source)
            && DateTimeOffset.UtcNow < license.ExpiresAt
            ? license
            : null;
    }

    private static string? ReadMachineCode(string source)
    {
        try
        {
            if (source == "uuid")
            {
                // An unparsable UUID, the all-zero GUID and the all-ones GUID all yield no code.
                return Guid.TryParse(ReadWmi("Win32_ComputerSystemProduct", "UUID"), out var uuid)
                    && uuid != Guid.Empty
                    && uuid != new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff")
                    ? OfflineLicense.CreateMachineCode(source, uuid.ToString("D"))
                    : null;
            }

            // Upper-casing first lets the list below match placeholder serials in any letter case;
            // a listed value or a missing serial yields no code.
            var board = ReadWmi("Win32_BaseBoard", "SerialNumber")?.ToUpperInvariant();
            return board is null or "0" or "NONE" or "UNKNOWN" or "DEFAULT STRING"
                or "SYSTEM SERIAL NUMBER" or "BASE BOARD SERIAL NUMBER"
                or "TO BE FILLED BY O.E.M." or ""
                    ? null
                    : OfflineLicense.CreateMachineCode(source, board);
        }
        catch (Exception error) when (error is ManagementException or UnauthorizedAccessException
            or COMException or SecurityException)
        {
            // WMI and permission failures are logged and treated as no machine code.
            TraceLog.Current.Warning(WindowText.Get("LicenseMachineUnavailable"), error.ToString());
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed value that every instance with a non-empty value agrees on, ignoring
    /// case. Example: two boards reporting ABC and abc give abc, the last one read, while ABC and
    /// XYZ give null.
    /// </summary>
    private static string? ReadWmi(string type, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {type}");
        using var instances = searcher.Get();
        string? value = null;
        foreach (ManagementObject instance in instances)
        {
            using (instance)
            {
                var current = (instance[property] as string)?.Trim();
                if (string.IsNullOrEmpty(current))
                {
                    continue;
                }

                if (value is not null && !string.Equals(value, current, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                value = current;
            }
        }

        return value;
    }

    /// <summary>
    /// Reads at most 8192 ASCII characters and returns the text trimmed; a file over 8192 bytes, or
    /// a read of more than 8192 characters, returns null instead.
    /// </summary>
    private static string ReadFile(string file)
    {
        using var input = File.OpenRead(file);
        using var reader = new StreamReader(input, Encoding.ASCII, false);
        if (input.Length > 8192)
        {
            return null!;
        }

        // One spare slot shows an overlong read: 8193 characters read means the limit was passed.
        var buffer = new char[8193];
        var count = reader.ReadBlock(buffer, 0, buffer.Length);
        return count > 8192 ? null! : new string(buffer, 0, count).Trim();
    }

    /// <summary>
    /// LicenseWindow uses this too, to decide which exceptions count as file errors.
    /// </summary>
    internal static bool IsFileError(Exception error)
        => error is IOException or UnauthorizedAccessException or SecurityException;
}
