/*
 * Timeline filter kinds, each given a fixed integer explicitly.
 */
namespace SeldeBex.Metadata
{
    /// <summary>
    /// 时间线的过滤类型(feature参数)
    /// </summary>
    public enum StatusType
    {
        All = 0, Original = 1, Picture = 2, Video = 3, Music = 4
    }
}
