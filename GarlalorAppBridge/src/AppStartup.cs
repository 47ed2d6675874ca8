using System.Globalization;
using Garlalor.Core.Diagnostics;
using Garlalor.Core.Localization;

namespace Garlalor.App;

/// <summary>What every start does first, in the window and in the console host alike.</summary>
public static class AppStartup
{
    public static void Begin(string role)
    {
        GarlalorLog.Start(role);
        // "tr-TR" gives "tr"; a language Strings does not know falls back to English.
        Strings.Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }
}
