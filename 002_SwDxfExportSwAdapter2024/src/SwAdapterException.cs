/*
 * Hands the message and cause to the base Exception and keeps the technical details in a separate
 * read-only property.
 */
using System;

namespace SwDxfExport.SwAdapter2024
{
    public sealed class SwAdapterException : Exception
    {
        public SwAdapterException(string message, string technicalDetails = null, Exception innerException = null)
            : base(message, innerException)
        {
            TechnicalDetails = technicalDetails;
        }

        public string TechnicalDetails { get; }
        /// <summary>
        /// The constructor never sets this, so it stays false unless code in this assembly sets it
        /// afterwards.
        /// </summary>
        internal bool IsRestoreFailure { get; set; }
    }
}
