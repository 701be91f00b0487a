// Stands in for Jotunn's LocalizationManager: hands out the CustomLocalization that mods add their
// words to.
using Jotunn.Entities;

namespace Jotunn.Managers;

public class LocalizationManager
{
    private static LocalizationManager instance;
    private readonly CustomLocalization localization = new CustomLocalization();

    public static LocalizationManager Instance => instance ??= new LocalizationManager();

    public CustomLocalization GetLocalization() => localization;
}
