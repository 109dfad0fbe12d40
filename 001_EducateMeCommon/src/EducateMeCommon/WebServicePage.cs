namespace EducateMeCommon
{
    /// <summary>
    /// Names of the web service's methods.
    /// </summary>
    public static class WebServicePage
    {
        public const string AuthAndList = "AuthAndList";
        public const string AuthAndGetAttachedFile = "AuthAndGetAttachedFile";
        public const string ReceivedFile = "ReceivedFile";
        public const string WorksheetResult = "WorksheetResult";
    }

    /// <summary>
    /// Replies of the web service's methods.
    /// </summary>
    public static class WebServiceResponse
    {
        public const string Success = "Success";
    }
}
