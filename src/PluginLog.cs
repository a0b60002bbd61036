/*
 * Gathers the plugin's constant and derived names for logging and storage. SystemName forwards to
 * ExactOnlineDefaults, so changes there carry through. DataSystemNamePrefix yields
 * "ExactOnline.Data.".
 */
using System;
using MelveVo.Plugin.Misc.ExactOnline.Domain;

namespace MelveVo.Plugin.Misc.ExactOnline
{
    public static class PluginLog
    {
        /// <summary>
        /// Being const, this value is compiled into code that reads it.
        /// </summary>
        public const int ReleaseVersion = 101;

        public static string SystemName => ExactOnlineDefaults.PluginSystemName;
        public static string DataSystemName => $"ExactOnline.Data";
        public static string DataSystemNamePrefix => $"{DataSystemName}.";
        public static string ImportSystemName => $"ExactOnline.Import";

        public static string Folder => $"ExactOnline";

        /// <summary>
        /// Release date of the nopCommerce version this plugin is compiled against.
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
}
