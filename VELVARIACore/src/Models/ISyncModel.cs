/*
 * Syncable models expose an optional archive date.
 */
using System;

namespace VELVARIA.Core.Models
{
    public interface ISyncModel
    {
        DateTime? ArchiveDate { get; }
    }
}
