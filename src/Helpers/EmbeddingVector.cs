/*
 * Pairs a UID128 with a float vector. Under the templates, the object is a two-element script
 * array with the uid at index 0 and the vector at index 1, and the constructor rejects null for
 * either.
 */
using System;
using H5;
using Tesserae;
using UID;

namespace Mosaik.Helpers
{
	[ObjectLiteral(ObjectCreateMode.Constructor)]
	public sealed class EmbeddingVector
	{
		[Template("[{uid}, {vector}]")]
		public EmbeddingVector(UID128 uid, ReadOnlyArray<float> vector)
		{
			UID = uid ?? throw new ArgumentNullException("Null uid specified");
			Vector = vector ?? throw new ArgumentNullException(nameof(vector));
		}

		public UID128 UID { [Template("{this}[0]")] get; }

		public ReadOnlyArray<float> Vector { [Template("{this}[1]")] get; }
	}
}
