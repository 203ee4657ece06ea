namespace Tvsu.Egather
{
    /// <summary>The machine facts gathered for detection, gathered once and kept until an install changes the machine.</summary>
    public static class EgatherManager
    {
        private static EgatherParser _egather;

        public static EgatherParser Egather => _egather ?? (_egather = new EgatherParser());

        /// <summary>Drops the gathered facts; the next detection gathers them anew.</summary>
        public static void InvalidateEgather()
        {
            _egather = null;
        }
    }
}
