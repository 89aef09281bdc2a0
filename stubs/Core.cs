/*
 * Stands in for parts of the host application's SDK, which can't be had here: the image
 * extensions that the host opens, the localized labels and the code annotations.
 */
using System;

namespace P1.C1.Core
{
    public static class SupportedFiles
    {
        public static readonly string[] KnownExtensionsForPlugins =
        {
            ".jpg", ".jpeg", ".tif", ".tiff", ".png", ".dng", ".cr2", ".cr3", ".nef", ".arw", ".orf", ".raf", ".rw2"
        };
    }
}

namespace P1.C1.Localization
{
    public static class I18N
    {
        public const string BUILT_IN_OPEN_WITH_ALLOWED_APPS = "Allowed applications";
    }
}

namespace P1.ResharperAnnotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
