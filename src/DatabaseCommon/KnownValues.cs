/*
 * Fixed GUIDs that serve as keys of well-known rows. Rows already written in a database file keep
 * the GUID they were stored under, so changing a value here means those rows are no longer found.
 */
using System;

namespace TELRAVIK.VLM.DatabaseCommon
{
    /// <summary>Fixed identifiers of the well-known rows in the KnownValue, FileDatastore and CurrentArchivalState tables.</summary>
    internal static class KnownValues
    {
        public static readonly Guid CurrentContractPeriod = new Guid("{5C1E2B7A-8F3D-4A61-9B0E-2D7C4F9A1E36}");
        public static readonly Guid CurrentArchiveDatabase = new Guid("{A3D94E10-6B2F-4C87-8E51-F09B7C2D4A68}");
        public static readonly Guid CurrentArchivalState = new Guid("{E7B2C5F8-1A4D-4E93-B6C0-3F8A9D2E5B17}");
        public static readonly Guid VendorDaemonConfig = new Guid("{2F6A8C3E-9D1B-4B75-A0E4-7C5D3B8F6A29}");
        public static readonly Guid CurrentLicenseFile = new Guid("{9B4E1D7C-3F6A-4D28-8C95-E2A7F1B0C463}");
        public static readonly Guid MainConfig = new Guid("{C8A3F6B1-5E2D-4F09-9A7B-1D6E4C3B8F52}");
    }
}
