/*
 * Holds the layout of a simulated binary stream: bits per sample, bytes per chunk, bytes per
 * package, and where the sample sits inside its chunk.
 */
namespace SensorEvaluation.Communications.Simulation
{
    public class BinaryDescriptor
    {
        internal readonly BinaryAlignment Alignment;
        internal readonly BitDepth BitDepth;
        internal readonly int ChunkSize;
        internal readonly int PackageSize;

        public BinaryDescriptor(BitDepth bitDepth, int chunkSize, int packageSize, BinaryAlignment alignment)
        {
            this.Alignment = alignment;
            this.BitDepth = bitDepth;
            this.ChunkSize = chunkSize;
            this.PackageSize = packageSize;
        }
    }
}
