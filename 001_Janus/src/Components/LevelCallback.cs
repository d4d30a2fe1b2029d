namespace Janus.Components
{
    /// <summary>
    /// For level feedback
    /// </summary>
    public delegate void LevelCallback(float level);
}
