/*
 * Carries the version markers read from a project's web.config and site settings files.
 */
using System;

namespace ProjectsLib.Models
{
    public class VersionInfo
    {
        public string SiteName { get; set; }
        public bool Unknown { get; set; } = false;
        public Version WebconfigVersion { get; set; }
        public string SitePath { get; set; }
        public Version SiteVersion { get; set; }
        /// <summary>
        /// Uses the site version when one was read, and falls back to the web.config version when
        /// it is null.
        /// </summary>
        public Version Version => this.SiteVersion ?? this.WebconfigVersion;
        public string WebConfigPath { get; set; }
    }
}
