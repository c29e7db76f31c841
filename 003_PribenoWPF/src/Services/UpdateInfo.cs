/*
 * Holds the version, download URL and release notes of an available update, each starting as an
 * empty string rather than null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Pribeno.WPF.Services
{
    public class UpdateInfo
    {
        public string Version      { get; set; } = string.Empty;
        public string DownloadUrl  { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
    }
}
