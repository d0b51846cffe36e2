/*
 * Lists the two interface languages the app can be set to.
 */
using System.Runtime.Versioning;

namespace StarCraftMinimapRadar.App.Services;

[SupportedOSPlatform("windows6.1")]
public enum AppLanguage { Korean, English }
