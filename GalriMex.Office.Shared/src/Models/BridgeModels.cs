/*
 * Holds string constants for bridge error codes and event names. Each value is its member name in
 * upper case with words joined by underscores, such as NoActiveDocument becoming
 * NO_ACTIVE_DOCUMENT.
 */
using Newtonsoft.Json;

namespace GalriMex.Office.Shared.Models
{
    /// <summary>
    /// These are const strings, so C# compiles their values into every calling assembly. Changing a
    /// value means rebuilding those callers, or they keep the old text.
    /// </summary>
    public static class BridgeErrorCodes
    {
        public const string NoActiveDocument = "NO_ACTIVE_DOCUMENT";
        public const string DocumentNotSaved = "DOCUMENT_NOT_SAVED";
        public const string DocumentReadOnly = "DOCUMENT_READ_ONLY";
        public const string DocumentLocked = "DOCUMENT_LOCKED";
        public const string InvalidTargetPath = "INVALID_TARGET_PATH";
        public const string InvalidParameters = "INVALID_PARAMETERS";
        public const string BackendUnavailable = "BACKEND_UNAVAILABLE";
        public const string AuthenticationRequired = "AUTHENTICATION_REQUIRED";
        public const string PermissionDenied = "PERMISSION_DENIED";
        public const string TaxonomyValidationFailed = "TAXONOMY_VALIDATION_FAILED";
        public const string DocumentSaveFailed = "DOCUMENT_SAVE_FAILED";
        public const string DocumentOpenFailed = "DOCUMENT_OPEN_FAILED";
        public const string ExternalLaunchFailed = "EXTERNAL_LAUNCH_FAILED";
        public const string WebviewNotReady = "WEBVIEW_NOT_READY";
        public const string UnsupportedWordVersion = "UNSUPPORTED_WORD_VERSION";
        public const string UnknownCommand = "UNKNOWN_COMMAND";
        public const string UnexpectedError = "UNEXPECTED_ERROR";
    }

    /// <summary>
    /// Event names use the same upper-case, underscore-joined text pattern as the error codes.
    /// </summary>
    public static class BridgeEventNames
    {
        public const string ActiveDocumentChanged = "ACTIVE_DOCUMENT_CHANGED";
        public const string LogoutRequested = "LOGOUT_REQUESTED";
    }
}
