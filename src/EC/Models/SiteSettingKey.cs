/*
 * Keys for the site settings. ISiteSettingRepository's indexer takes one of these keys and returns
 * that setting's value as a string.
 */
namespace EC.Models {
    /// <summary>
    /// Each value is set explicitly, so reordering members does not renumber them. Changing a
    /// number changes which setting that key stands for wherever the number is used.
    /// </summary>
    public enum SiteSettingKey : int {
        SiteTitle = 1,
        SiteSlogan = 2,
        SiteUrl = 3,
        AdminAuthenticationId = 4,
        Email = 5,
        EmailHost = 6,
        EmailPort = 7,
        EmailUserName = 8,
        EmailUserPassword = 9,
        DateFormat = 10,
        TimeFormat = 11,
        /// <summary>
        /// Counts, ports and flags such as this one are still returned as strings by the indexer,
        /// so callers must convert them.
        /// </summary>
        NumberOfVisiblePageInWeb = 12,
        NumberOfVisiblePageInRss = 13,
        CommentAlertMailMessage = 14,
        CommentAlertMailSubject = 15,
        CommentAlertEMail = 16,
        SiteDescription = 17,
        Author = 18,
        Copyright = 19,
        RssUrl = 20,
        GoogleSiteVerificationKey = 21,
        BingSiteVerificationCode = 22,
        YahooSiteVerificationCode = 23,
        GoogleAnalyticsCode = 24,
        FacebookLink = 25,
        TwitterUserName = 26,
        RssLink = 27,
        UseHttpInSlugAddress = 28,
        UrlSuffix = 29,
        DefaultLayoutName = 30,
        SendAlertMailOnNewComment = 31,
        EmailEnableSsl = 32,
        FeedLanguage = 33,
        SlugUrlFormat = 34,
        BlogRpcId = 35,
        UseSocialiconsInExtra = 36,
        SetupCompleted = 37,
        RecaptchaPrivateKey = 38,
        RecaptchaPublicKey = 39,
        Culture = 40,
        ContactMessage = 41
    }
}
