using System.Drawing;

namespace Alravik.VisualCasino.ManagedFR
{
	/// <summary>
	/// Represents a neural network model capable of generating face embeddings.
	/// </summary>
	public interface IEmbeddingModel
	{
		/// <summary>
		/// Computes the face embedding for the given image.
		/// </summary>
		/// <param name="image">The face image.</param>
		/// <returns>A float array representing the embedding vector.</returns>
		float[] ComputeEmbedding(Image image);
	}
}
