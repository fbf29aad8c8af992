namespace DalvaNia.Core.Messages
{
    /// <summary>설정 파일을 디스크에서 다시 읽었을 때, 파일 경로와 워크스페이스를 구독자에게 전달.</summary>
    public class ConfigReloaded
    {
        public string FilePath { get; }
        public string Workspace { get; }

        public ConfigReloaded(string filePath, string workspace)
        {
            FilePath = filePath;
            Workspace = workspace;
        }
    }
}
