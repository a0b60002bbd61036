namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public static class ExactDateExtensions
{
    /// <summary>
    /// The date of a UTC timestamp in the Exact Online time zone
    /// </summary>
    public static DateTime ToLocalDate(this DateTime utcDate) => ExactHttpClient.ToLocalDate(utcDate);
}
