namespace Obnevio.DocumentServices
{
    /// <summary>
    /// The column of a tag watermark (wm_x), as DSUtil.ConvertFromWMPosition gives it.
    /// </summary>
    internal enum WatermarkXPosition
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    /// <summary>
    /// The row of a tag watermark (wm_y), as DSUtil.ConvertFromWMPosition gives it.
    /// </summary>
    internal enum WatermarkYPosition
    {
        Top = 0,
        Center = 1,
        Bottom = 2
    }
}
