/*
 * Constant date and number format strings, a percent sign and culture names, declared in one part
 * of the partial ExactDocumentTexts class.
 */
namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public static partial class ExactDocumentTexts
{
    public const string MonthDateFormat = "dd-MM-yyyy";
    public const string DefaultDateFormat = "yyyy-MM-dd";
    public const string PlainDateFormat = "0.##";
    public const string Percent = "%";
    public const string DutchCultureName = "nl";
    public const string EnglishCultureName = "en-US";
}
