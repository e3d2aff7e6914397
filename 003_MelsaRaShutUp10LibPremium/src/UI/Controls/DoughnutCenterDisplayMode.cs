/*
 * Three options for what a doughnut control shows in its center.
 */
namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    public enum DoughnutCenterDisplayMode
    {
        Percentage,
        None,
        Content
    }
}
