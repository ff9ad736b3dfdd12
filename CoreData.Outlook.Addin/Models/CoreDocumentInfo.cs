namespace CoreData.Outlook.Addin.Models
{
    /// <summary>
    /// Where a filed mail went: its document and the project holding it.
    /// </summary>
    public struct CoreDocumentInfo
    {
        public CoreDocumentInfo(string docId, string projectId, string projectName)
        {
            DocId = docId;
            ProjectId = projectId;
            ProjectName = projectName;
        }

        public string DocId { get; }
        public string ProjectId { get; }
        public string ProjectName { get; }

        public override string ToString() => $"DocId: {DocId}, ProjectId: {ProjectId}, ProjectName: {ProjectName}";
    }
}
