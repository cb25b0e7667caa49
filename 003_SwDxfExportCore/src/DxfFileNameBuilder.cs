/*
 * Turns a name template of literal text and brace tokens into a DXF file name for one sheet
 * position, and derives a Material/Thickness subfolder for it. One regex splits the template into
 * whole tokens, literal runs and stray braces. ValidateTemplate and Build share ValidateStart and
 * ValidatePart, so both judge a template the same way. Build resolves each token from the
 * position, replaces characters Windows forbids with underscores, trims the name, guards reserved
 * device names and checks length limits. It reports problems as localized messages in a
 * DxfFileNameResult instead of throwing, and collects tokens that resolved blank so a caller can
 * flag an incomplete name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;

namespace SwDxfExport.Core
{
    /// <summary>
    /// Either FileName is set and Error is null, or FileName is null and Error holds a localized
    /// message; the list of blank tokens can accompany either outcome.
    /// </summary>
    public sealed class DxfFileNameResult
    {
        internal DxfFileNameResult(
            string fileName,
            string error,
            IEnumerable<string> emptyTokens,
            bool hasInvalidCharacters = false)
        {
            FileName = fileName;
            Error = error;
            HasInvalidCharacters = hasInvalidCharacters;
            // ToArray copies the tokens, so the result does not change if the caller's list is
            // modified later.
            EmptyTokens = Array.AsReadOnly(emptyTokens.ToArray());
        }

        public string FileName { get; }
        public string Error { get; }
        public IReadOnlyList<string> EmptyTokens { get; }
        public bool HasInvalidCharacters { get; }
        /// <summary>
        /// IsValid and IsIncomplete are independent: a valid name can still have had blank fields,
        /// which were left out of the name.
        /// </summary>
        public bool IsValid => Error == null;
        public bool IsIncomplete => EmptyTokens.Count > 0;
    }

    /// <summary>Builds DXF file names and folders from field templates.</summary>
    public static class DxfFileNameBuilder
    {
        private const string DesignationToken = "{Обозначение}";
        private const string ConfigurationToken = "{Конфигурация}";
        private const string SeparatorToken = "{Разделитель}";
        private const string ThicknessToken = "{Толщина}";
        private const string MaterialToken = "{Материал}";
        private const string QuantityToken = "{Количество}";
        private const string BodyNameToken = "{ИмяТела}";
        private const string PropertyPrefix = "{Свойство:";
        /// <summary>
        /// RequiresReplacement also treats every control character as invalid, in addition to
        /// these.
        /// </summary>
        private const string InvalidCharacters = "\\/:*?\"<>|";
        /// <summary>
        /// Build counts the full path as folder + backslash + name against MaxPathLength, which is
        /// one below the classic 260-character MAX_PATH that includes a terminating null.
        /// </summary>
        private const int MaxFileNameLength = 255;
        private const int MaxPathLength = 259;

        private static readonly ResourceManager Strings = new ResourceManager(
            "SwDxfExport.Core.DxfFileNameStrings",
            typeof(DxfFileNameBuilder).Assembly);

        /// <summary>
        /// Each match is a whole brace token with no nested braces, a run of text without braces,
        /// or a single lone brace, so every character of the template lands in some part; "{A}-x{"
        /// splits into "{A}", "-x" and "{".
        /// </summary>
        private static readonly Regex TemplateParts = new Regex(@"\{[^{}]*\}|[^{}]+|[{}]");

        /// <summary>
        /// Matches a DOS device name exactly and ignoring case, including COM and LPT followed by a
        /// superscript digit.
        /// </summary>
        private static readonly Regex ReservedName = new Regex(
            @"\A(?:CON|PRN|AUX|NUL|(?:COM|LPT)[1-9¹²³])\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts a drive-rooted path such as C:\Out, or a UNC path with server and share such as
        /// \\srv\share or \\srv\share\dir; a relative path or a bare "C:" fails.
        /// </summary>
        private static readonly Regex AbsoluteFolder = new Regex(@"\A(?:[A-Za-z]:\\|\\\\[^\\]+\\[^\\]+(?:\\|\z))");

        /// <summary>Built-in field tokens in the order offered for insertion.</summary>
        public static IReadOnlyList<string> BuiltInFields { get; } = Array.AsReadOnly(new[]
        {
            DesignationToken,
            ConfigurationToken,
            BodyNameToken,
            MaterialToken,
            ThicknessToken,
            QuantityToken,
            SeparatorToken
        });

        /// <summary>
        /// A brace would split the token when SplitTemplate parses it, so names containing a brace
        /// are refused along with blank ones; "Mass" becomes PropertyPrefix + "Mass}".
        /// </summary>
        public static string CustomPropertyField(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(new[] { '{', '}' }) < 0
                ? PropertyPrefix + name + "}"
                : null;
        }

        /// <summary>
        /// A null template yields an empty list.
        /// </summary>
        public static IReadOnlyList<string> SplitTemplate(string template)
        {
            return Array.AsReadOnly(TemplateParts.Matches(template ?? "").Cast<Match>().Select(part => part.Value).ToArray());
        }

        /// <summary>Checks syntax and flags literal text whose Windows replacement is visible to the user.</summary>
        public static string ValidateTemplate(string template, out bool hasInvalidLiteralCharacters)
        {
            // The loop still scans every part after the first failure, so the invalid-literal flag
            // covers the whole template; the `??` keeps only the first message.
            string failure = ValidateStart(template);
            hasInvalidLiteralCharacters = false;

            foreach (Match match in TemplateParts.Matches(template ?? ""))
            {
                string part = match.Value;
                failure = failure ?? ValidatePart(part);
                // Only literal runs are checked: parts starting with '{' are tokens or a lone
                // brace, and a lone '}' is a brace error rather than text.
                if (part[0] != '{' && part != "}" &&
                    part.Any(RequiresReplacement))
                {
                    hasInvalidLiteralCharacters = true;
                }
            }

            return failure;
        }

        /// <summary>
        /// Builds a Windows-safe DXF file name from the template and, when a destination folder
        /// is given, checks that the full path stays within the Windows limit.
        /// </summary>
        public static DxfFileNameResult Build(
            string template,
            SheetPosition position,
            string destinationFolder = null,
            string separator = " ")
        {
            if (position == null) throw new ArgumentNullException(nameof(position));

            // Build validates again instead of relying on an earlier ValidateTemplate call. A
            // failing part returns immediately with no blank tokens recorded.
            var failure = ValidateStart(template);
            if (failure != null) return new DxfFileNameResult(null, failure, Array.Empty<string>());

            var fileName = new StringBuilder();
            var empty = new List<string>();
            bool hasInvalidCharacters = false;

            foreach (Match match in TemplateParts.Matches(template))
            {
                var part = match.Value;
                failure = ValidatePart(part);
                if (failure != null) return new DxfFileNameResult(null, failure, Array.Empty<string>());

                // The separator token is never counted as blank, and a null separator falls back
                // to a space; its characters still pass through the replacement below.
                if (part == SeparatorToken) part = separator ?? " ";
                else if (part[0] == '{')
                {
                    var value = Resolve(part, position);
                    // Blank or whitespace-only values are left out of the name entirely, and each
                    // token is recorded only once even if the template uses it several times.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        if (!empty.Contains(part)) empty.Add(part);
                        continue;
                    }
                    part = value;
                }

                // Replacement applies to literal text and resolved values alike; a material value
                // of "A/B" becomes "A_B" and sets HasInvalidCharacters.
                foreach (var character in part)
                {
                    var replace = RequiresReplacement(character);
                    hasInvalidCharacters |= replace;
                    fileName.Append(replace ? '_' : character);
                }
            }

            // The designation token is guaranteed to come first, but it can still resolve to null
            // through GetDesignation; unlike other blank fields, that is an error.
            if (empty.Contains(DesignationToken))
            {
                return Error("MissingDesignation", empty);
            }

            // Windows drops trailing spaces and dots from names, so they are trimmed before the
            // extension is added; "Part. " becomes "Part.dxf".
            var stem = fileName.ToString().TrimEnd(' ', '.');
            // IsReserved looks only at the part before the first dot, so "CON.v2" becomes
            // "_CON.v2".
            if (IsReserved(stem)) stem = "_" + stem;
            var name = stem + ".dxf";
            // The limit is checked on the name including ".dxf".
            if (name.Length > MaxFileNameLength)
            {
                return Error("FileNameTooLong", empty, MaxFileNameLength);
            }

            if (destinationFolder != null)
            {
                // Trailing backslashes are ignored and one is added back for the separator; for
                // "C:\Out\" and a 20-character name, 6 + 1 + 20 = 27 is compared with 259.
                var folder = WindowsModelPath.Normalize(destinationFolder);
                if (!AbsoluteFolder.IsMatch(folder)) return Error("AbsoluteFolderRequired", empty);
                if (folder.TrimEnd('\\').Length + 1 + name.Length > MaxPathLength)
                {
                    return Error("PathTooLong", empty, MaxPathLength);
                }
            }

            return new DxfFileNameResult(name, null, empty, hasInvalidCharacters);
        }

        /// <summary>Relative Material/Thickness folder under the explicitly selected root.</summary>
        public static string GetRelativeDestinationFolder(SheetPosition position)
        {
            // The material is cleaned the same way as file-name characters, then trimmed at both
            // ends and stripped of trailing dots; " St.3. " becomes "St.3".
            var material = new string((position.Properties.Material ?? "")
                .Select(character => RequiresReplacement(character) ? '_' : character)
                .ToArray())
                .Trim()
                .TrimEnd(' ', '.');
            // A blank material falls back to a localized folder name taken from the resources.
            if (material.Length == 0) material = Strings.GetString("NoMaterialFolder");
            if (IsReserved(material)) material = "_" + material;
            return Path.Combine(material, FormatThickness(position.Body.ThicknessMm));
        }

        private static string ValidateStart(string template)
        {
            // The template must begin with DesignationToken, compared ordinally; a null template
            // fails as well.
            return template == null || !template.StartsWith(DesignationToken, StringComparison.Ordinal)
                ? Strings.GetString("DesignationRequired")
                : null;
        }

        private static string ValidatePart(string text)
        {
            // A lone brace part comes from unbalanced or nested braces.
            if (text == "}" || text == "{") return Strings.GetString("InvalidBraces");
            // Literal runs and built-in tokens pass. Property tokens need a non-blank name. Any
            // other braced token is unknown, and its text goes into the message.
            if (text[0] != '{' || BuiltInFields.Contains(text)) return null;
            if (text.StartsWith(PropertyPrefix, StringComparison.Ordinal))
            {
                return string.IsNullOrWhiteSpace(GetPropertyName(text))
                    ? Strings.GetString("PropertyNameRequired")
                    : null;
            }
            return Message("UnknownToken", text);
        }

        private static string GetPropertyName(string token)
        {
            // Removes the prefix and the closing brace, so PropertyPrefix + "Mass}" gives "Mass";
            // it is only reached with tokens that start with the prefix and end in '}'.
            return token.Substring(PropertyPrefix.Length, token.Length - PropertyPrefix.Length - 1);
        }

        private static bool RequiresReplacement(char character)
        {
            return char.IsControl(character) || InvalidCharacters.IndexOf(character) >= 0;
        }

        private static string Resolve(string token, SheetPosition position)
        {
            switch (token)
            {
                case DesignationToken: return GetDesignation(position.Key.FilePath);
                case ConfigurationToken: return position.Key.Configuration;
                case ThicknessToken: return FormatThickness(position.Body.ThicknessMm);
                case MaterialToken: return position.Properties.Material;
                case QuantityToken: return position.Quantity.ToString(CultureInfo.InvariantCulture);
                case BodyNameToken: return position.Body.Name;
            }

            // Only property tokens reach this point once ValidatePart has passed. A missing
            // property leaves value null, which Build treats as a blank field.
            position.Properties.CustomProperties.TryGetValue(GetPropertyName(token), out var value);
            return value;
        }

        /// <summary>File name of the source path minus its extension; null when no usable name remains.</summary>
        public static string GetDesignation(string filePath)
        {
            // Either slash counts as a separator. A drive-relative path such as "C:Bracket.sldprt"
            // has no slash, so the colon at index 1 marks where the name starts.
            var separator = Math.Max(filePath.LastIndexOf('\\'), filePath.LastIndexOf('/'));
            if (separator < 0 && filePath.Length >= 2 && filePath[1] == ':') separator = 1;
            var name = filePath.Substring(separator + 1);
            var extension = name.LastIndexOf('.');
            var stem = extension < 0 ? name : name.Substring(0, extension);
            // Only the last extension is removed, so "Bracket.v2.SLDPRT" gives "Bracket.v2". A
            // stem made only of spaces and dots counts as no name, but a usable stem is returned
            // untrimmed.
            return string.IsNullOrWhiteSpace(stem.TrimEnd(' ', '.')) ? null : stem;
        }

        private static string FormatThickness(double thicknessMm)
        {
            // "R" gives the shortest round-trip text but switches to exponent notation for very
            // small or very large values; the rest expands that into plain digits, so names and
            // folders never contain "E".
            var roundTrip = thicknessMm.ToString("R", CultureInfo.InvariantCulture);
            var exponent = roundTrip.IndexOf('E');
            if (exponent < 0) return roundTrip;

            var power = int.Parse(roundTrip.Substring(exponent + 1), CultureInfo.InvariantCulture);
            var digits = roundTrip.Substring(0, exponent).Replace(".", string.Empty);
            var decimalIndex = 1 + power;
            // For 1E-05: digits "1", power -5, decimalIndex -4, giving "0.00001". For 1.5E+16:
            // digits "15", decimalIndex 17, padded to "15000000000000000".
            if (decimalIndex <= 0) return "0." + new string('0', -decimalIndex) + digits;
            return decimalIndex >= digits.Length
                ? digits.PadRight(decimalIndex, '0')
                : digits.Insert(decimalIndex, ".");
        }

        private static bool IsReserved(string stem)
        {
            // Windows treats a device name as reserved even with an extension after it, so only
            // the text before the first dot, with trailing spaces removed, is tested.
            var separator = stem.IndexOf('.');
            var device = separator < 0 ? stem : stem.Substring(0, separator).TrimEnd(' ');
            return ReservedName.IsMatch(device);
        }

        private static string Message(string resource, object argument)
        {
            // Without an argument the resource text is returned as is, so resources without
            // placeholders never pass through Format.
            return argument == null
                ? Strings.GetString(resource)
                : string.Format(CultureInfo.CurrentCulture, Strings.GetString(resource), argument);
        }

        private static DxfFileNameResult Error(
            string resource,
            IEnumerable<string> emptyTokens = null,
            object argument = null)
        {
            return new DxfFileNameResult(null, Message(resource, argument), emptyTokens ?? Array.Empty<string>());
        }
    }
}
