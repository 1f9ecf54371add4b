/*
 * Lists the theme options: follow the system setting, light, or dark.
 */
using System.Text.Json;

namespace CaltaTor.Windows.Platform;

public enum ThemeChoice { System, Light, Dark }
