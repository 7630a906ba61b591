/*
 * Holds one static, settable list of linear gradient brushes.
 */
using Avalonia.Media;
using System.Collections.Generic;

namespace WatermarkDesktop.Models;

public class Gradient
{
    public static List<LinearGradientBrush> Gradients { get; set; }
}
