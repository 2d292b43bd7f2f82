namespace QuadeDex.CloudTransfer
{
    public enum CloudOperationType
    {
        Upload,
        Download
    }
}
