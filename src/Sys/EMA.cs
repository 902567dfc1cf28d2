namespace Mars.quariVia.Ps.Camera.Sys
{
    /// <summary>
    /// Exponential moving average over length samples, seeded with the first one.
    /// </summary>
    public class EMA
    {
        readonly double alpha;

        public double Val { get; private set; }

        public EMA(int length, double first)
        {
            alpha = 2.0 / (length + 1);
            Val = first;
        }

        public void add(double val)
        {
            Val += alpha * (val - Val);
        }
    }
}
