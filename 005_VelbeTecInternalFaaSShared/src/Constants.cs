/*
 * Holds the shared route names, header name, error texts and size limits used by the function
 * handlers. Some of these values also appear as literals elsewhere, so such pairs have to be
 * changed together.
 */
namespace VelbeTec.Internal.FaaS.Shared;

public static class Constants
{
    /// <summary>
    /// Route names have no leading slash, except Health, which is written as a path.
    /// </summary>
    public static class Routes
    {
        public const string AuthDebug = "auth-debug";
        public const string AuthEos = "auth-eos";
        public const string AuthSteam = "auth-steam";
        public const string AuthApikey = "auth-apikey";
        public const string AuthRefresh = "auth-refresh";
        public const string AuthValidate = "auth-validate";
        public const string ApikeyProvision = "apikey-provision";
        public const string ApikeyRevoke = "apikey-revoke";
        public const string ApikeyList = "apikey-list";
        public const string ConfigSet = "config-set";
        public const string DataCount = "data-count";
        public const string DataGet = "data-get";
        public const string DataGetAll = "data-get-all";
        public const string DataUpsert = "data-upsert";
        public const string DataDelete = "data-delete";
        public const string DataDeleteAll = "data-delete-all";
        public const string FunctionDeploy = "function-deploy";
        public const string FunctionUpdate = "function-update";
        public const string FunctionDelete = "function-delete";
        public const string FunctionList = "function-list";
        public const string FunctionLogs = "function-logs";
        public const string FunctionJobStatus = "function-job-status";
        public const string MaintenanceDropEntity = "maintenance-drop-entity";
        public const string MaintenanceListEntities = "maintenance-list-entities";
        public const string MaintenanceDropAllEntities = "maintenance-drop-all-entities";
        public const string Health = "/health";
    }

    public static class Headers
    {
        /// <summary>
        /// RequestReader.GetGameId reads the game id from this header.
        /// </summary>
        public const string GameId = "X-Game-Id";
    }

    public static class ErrorMessages
    {
        public const string InvalidJsonBody = "Invalid JSON body";
        /// <summary>
        /// For example, FieldRequired("id") gives "Field 'id' is required", which is the same text
        /// as the IdRequired constant.
        /// </summary>
        public static string FieldRequired(string field) => $"Field '{field}' is required";
        public const string EntityRequired = "Field 'entity' is required";
        public const string IdRequired = "Field 'id' is required";
        public const string ChangesRequired = "Field 'changes' is required";
        /// <summary>
        /// The header name is written out in this text, so renaming Headers.GameId needs this
        /// message changed as well.
        /// </summary>
        public const string GameIdHeaderRequired = "Header 'X-Game-Id' is required";
        public const string EntityNotFound = "Entity not found";
        /// <summary>
        /// ErrorResponseFactory.InternalError writes this same text as its own literal.
        /// </summary>
        public const string InternalServerError = "Internal server error";
        public const string DebugAuthDisabled = "Debug authentication is disabled";
        public const string InvalidApiKey = "Invalid API key";
        public const string InvalidRefreshToken = "Invalid refresh token";
        public const string RefreshTokenExpired = "Refresh token has expired";
        public const string InvalidEosToken = "Invalid EOS token";
        public const string InvalidSteamTicket = "Invalid Steam ticket";
        /// <summary>
        /// With Limits.MaxBatchSize this reads "Batch size exceeds maximum of 100".
        /// </summary>
        public static string BatchSizeExceeded(int max) => $"Batch size exceeds maximum of {max}";
        public static string FilterDepthExceeded(int max) => $"Filter nesting depth exceeds maximum of {max}";
        public static string UnsupportedFilterOperator(string op) => $"Unsupported filter operator: {op}";
        public const string ConfigNoFieldsProvided = "At least one configuration field must be provided";
        public const string EosConfigNotSet = "EOS configuration is not set for this game. Use /ConfigSet to configure EOS credentials.";
        /// <summary>
        /// For example, FieldRequiredAtIndex("id", 3) gives "Field 'id' is required on item at
        /// index 3".
        /// </summary>
        public static string FieldRequiredAtIndex(string field, int index) => $"Field '{field}' is required on item at index {index}";
        public static string ChangesEmptyAtIndex(int index) => $"Field 'changes' must contain at least one operation on item at index {index}";
        /// <summary>
        /// The op text is placed in the message exactly as it is passed in.
        /// </summary>
        public static string UnknownOperationAtIndex(string op, int index) => $"Unknown operation '{op}' on item at index {index}";
        public static string FieldRequiredForOperation(string field, string op) => $"Field '{field}' is required for '{op}' operation";
    }

    public static class Limits
    {
        public const int MaxBatchSize = 100;
        /// <summary>
        /// This is 1048576 bytes, which is 1024 × 1024 or 1 MiB. RequestReader checks the declared
        /// Content-Length against it and also caps its read at this size. Each read allocates a
        /// buffer of this size plus one byte, so raising the limit raises the memory used by every
        /// request.
        /// </summary>
        public const int MaxRequestBodySize = 1048576;
        /// <summary>
        /// FilterDepthExceeded reports this value as the deepest filter nesting allowed.
        /// </summary>
        public const int MaxFilterDepth = 5;
    }
}
