namespace VideoConverter.Classes
{
    /// <summary>
    /// A problem found during startup, shown once the main window is up. An Error ends the
    /// program; a Warning is reported and startup goes on.
    /// </summary>
    public class StartupErrorCheck
    {
        public enum StartupErrorType
        {
            Error,
            Warning
        }

        #region Members

        private readonly StartupErrorType m_errorType;
        private readonly string m_errorCaption;
        private readonly string m_errorMessage;
        private readonly string m_errorDescription;

        #endregion Members

        /// <summary>
        /// caption and message are shown to the user; description goes to the log and the report.
        /// </summary>
        public StartupErrorCheck(StartupErrorType type, string caption, string message, string description)
        {
            m_errorType = type;
            m_errorCaption = caption;
            m_errorMessage = message;
            m_errorDescription = description;
        }

        #region Properties

        public StartupErrorType ErrorType
        {
            get { return m_errorType; }
        }

        public string ErrorCaption
        {
            get { return m_errorCaption; }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
        }

        public string ErrorDescription
        {
            get { return m_errorDescription; }
        }

        #endregion Properties
    }
}
