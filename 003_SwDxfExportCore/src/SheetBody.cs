/*
 * Defines the sheet-body value, the key for a unique sheet position, and the position, which
 * groups the component occurrences that share one body. SheetBody instances come only from
 * FromSheetMetal, which checks the failure reason before the private constructor checks name and
 * thickness. SheetPosition builds its key from the given path and configuration plus the body's
 * name. The key compares the normalized path ignoring case and the configuration and body name
 * exactly, with a matching hash, so keys can group positions in dictionaries or sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwDxfExport.Core
{
    /// <summary>Immutable flat sheet body exposed by a model.</summary>
    public sealed class SheetBody
    {
        private SheetBody(string name, double thicknessMm, string flatPatternFailureReason)
        {
            // Whitespace-only names are rejected like null or empty ones.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Укажите имя листового тела.", nameof(name));
            // NaN needs its own test because NaN <= 0 is false; 0, -1.5, NaN and positive infinity
            // all throw, while 0.5 passes.
            if (thicknessMm <= 0 || double.IsNaN(thicknessMm) || double.IsInfinity(thicknessMm))
            {
                throw new ArgumentOutOfRangeException(nameof(thicknessMm), "Толщина должна быть положительной и конечной.");
            }

            Name = name;
            ThicknessMm = thicknessMm;
            // A null reason means the flat pattern is ready; IsFlatPatternReady depends on this
            // value alone.
            FlatPatternFailureReason = flatPatternFailureReason;
        }

        /// <summary>Flat body name.</summary>
        public string Name { get; }

        /// <summary>Thickness in millimeters.</summary>
        public double ThicknessMm { get; }

        /// <summary>Whether the flat pattern is ready.</summary>
        public bool IsFlatPatternReady => FlatPatternFailureReason == null;

        /// <summary>Failure reason when the flat pattern is not ready.</summary>
        public string FlatPatternFailureReason { get; }

        /// <summary>Creates a sheet-metal body with an optional flat-pattern failure reason.</summary>
        /// <exception cref="ArgumentException"><paramref name="name"/> is null or whitespace, or <paramref name="flatPatternFailureReason"/> is an empty reason string.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="thicknessMm"/> is not positive and finite.</exception>
        public static SheetBody FromSheetMetal(
            string name, double thicknessMm, string flatPatternFailureReason = null)
        {
            // Null is allowed and means ready, but an empty or whitespace reason throws, so a body
            // that is not ready always carries readable text.
            if (flatPatternFailureReason != null
                && string.IsNullOrWhiteSpace(flatPatternFailureReason))
            {
                throw new ArgumentException(
                    "Укажите причину неготовности развёртки.", nameof(flatPatternFailureReason));
            }
            // The name and thickness checks run in the constructor, after the reason check.
            return new SheetBody(name, thicknessMm, flatPatternFailureReason);
        }
    }

    /// <summary>Semantic key for one sheet position; executors translate this to their model output context.</summary>
    public sealed class SheetPositionKey : IEquatable<SheetPositionKey>
    {
        /// <summary>
        /// Computed once, so Equals and GetHashCode do not normalize on every call; FilePath keeps
        /// the path as given.
        /// </summary>
        private readonly string normalizedFilePath;

        /// <summary>Creates a key from a file path, configuration and body name.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="filePath"/>, <paramref name="configuration"/> or <paramref name="bodyName"/> is <see langword="null"/>.</exception>
        public SheetPositionKey(string filePath, string configuration, string bodyName)
        {
            // All three parts are required, though empty strings are accepted.
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            BodyName = bodyName ?? throw new ArgumentNullException(nameof(bodyName));
            // Only the path is normalized; configuration and body name are compared exactly as
            // stored.
            normalizedFilePath = WindowsModelPath.Normalize(filePath);
        }

        /// <summary>Original sheet-body document path from the scan.</summary>
        public string FilePath { get; }
        /// <summary>Original configuration name.</summary>
        public string Configuration { get; }
        /// <summary>Original flat body name.</summary>
        public string BodyName { get; }

        /// <summary>Compares case-insensitively file paths and case-sensitively configuration and body names.</summary>
        public bool Equals(SheetPositionKey other) =>
            other != null
            && StringComparer.OrdinalIgnoreCase.Equals(normalizedFilePath, other.normalizedFilePath)
            && StringComparer.Ordinal.Equals(Configuration, other.Configuration)
            && StringComparer.Ordinal.Equals(BodyName, other.BodyName);

        /// <summary>Compares this key with another object; non-keys return false.</summary>
        public override bool Equals(object obj) => Equals(obj as SheetPositionKey);
        /// <summary>Combines file, configuration and body hash codes with the requested comparisons.</summary>
        public override int GetHashCode() =>
            ((StringComparer.OrdinalIgnoreCase.GetHashCode(normalizedFilePath) * 397
              ^ StringComparer.Ordinal.GetHashCode(Configuration)) * 397)
            ^ StringComparer.Ordinal.GetHashCode(BodyName);
    }

    /// <summary>One unique sheet position; quantity counts matching component-instance occurrences.</summary>
    public sealed class SheetPosition
    {
        /// <summary>Creates a snapshot position and copies its occurrence list.</summary>
        public SheetPosition(string filePath, string configuration, SheetBody body,
                             ModelProperties properties,
                             IEnumerable<ComponentNode> occurrences)
        {
            // Body is checked first because the key needs its name; a null path or configuration
            // then throws from the key constructor.
            Body = body ?? throw new ArgumentNullException(nameof(body));
            Key = new SheetPositionKey(filePath, configuration, Body.Name);
            Properties = properties ?? throw new ArgumentNullException(nameof(properties));
            if (occurrences == null) throw new ArgumentNullException(nameof(occurrences));
            // The occurrences are copied, so Quantity is fixed at construction; a list of three
            // nodes gives Quantity 3.
            Occurrences = System.Array.AsReadOnly(occurrences.ToArray());
        }

        /// <summary>Semantic identity of this unique sheet position.</summary>
        public SheetPositionKey Key { get; }
        /// <summary>Flat sheet body shared by all occurrences.</summary>
        public SheetBody Body { get; }
        /// <summary>Material/custom-property snapshot from the originally scanned configuration.</summary>
        public ModelProperties Properties { get; }
        /// <summary>Component instances that share this scanned flat body; count equals Quantity.</summary>
        public IReadOnlyList<ComponentNode> Occurrences { get; }
        /// <summary>Number of occurrences that share this file.</summary>
        public int Quantity => Occurrences.Count;
    }
}
