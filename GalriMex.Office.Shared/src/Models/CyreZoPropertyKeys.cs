/*
 * Names of the CyreZo document properties, each a string constant carrying the CyreZo_ prefix,
 * grouped into the five required profile keys and the full set of twelve.
 */
namespace GalriMex.Office.Shared.Models
{
    public static class CyreZoPropertyKeys
    {
        // Mandatory profile properties
        public const string Client = "CyreZo_Client";
        public const string Category = "CyreZo_Category";
        public const string DocumentName = "CyreZo_DocumentName";
        public const string Period = "CyreZo_Period";
        public const string CyreZoId = "CyreZo_ID";

        // Optional profile properties
        public const string Udin = "CyreZo_UDIN";
        public const string TemplateId = "CyreZo_TemplateID";
        public const string Project = "CyreZo_Project";
        public const string Task = "CyreZo_Task";
        public const string ServerUrl = "CyreZo_ServerURL";
        public const string LastSync = "CyreZo_LastSync";
        public const string DocumentVersion = "CyreZo_DocumentVersion";

        /// <summary>
        /// All repeats these five at its start, so a new mandatory key belongs in both arrays.
        /// </summary>
        public static readonly string[] Mandatory =
        {
            Client,
            Category,
            DocumentName,
            Period,
            CyreZoId
        };

        /// <summary>
        /// The mandatory keys come first, then the seven optional ones in declaration order, giving
        /// twelve entries.
        /// </summary>
        public static readonly string[] All =
        {
            Client,
            Category,
            DocumentName,
            Period,
            CyreZoId,
            Udin,
            TemplateId,
            Project,
            Task,
            ServerUrl,
            LastSync,
            DocumentVersion
        };
    }
}
