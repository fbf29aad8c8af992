/*
 * Plain holder of five public string fields, with no logic of its own.
 */
namespace DalvaNiaWPF.Views
{
    public class NewWorkspaceResult
    {
        public string GroupKey;
        public string GroupCode;
        public string Workspace;
        public string FilePath;
        public string WorkspaceId;
    }
}
