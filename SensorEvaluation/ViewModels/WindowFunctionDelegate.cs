namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// A window function of the FFT: its values for the given width (the shape of MathNet.Numerics.Window's functions).
    /// </summary>
    public delegate double[] WindowFunctionDelegate(int width);
}
