// Stand-in for Splicer's renderers (Splicer.Renderer), used by the media cache to write video
// frames to disk. This machine has no video decoding (DirectShow), so rendering writes no frame
// and the callers go on as for a video whose frames could not be taken.
using System;
using System.IO;
using Splicer.Timeline;

namespace Splicer.Renderer
{
	public interface ICallbackParticipant
	{
	}

	/// <summary>The folder that takes the frames at the given times (frame0.jpg, frame1.jpg...).</summary>
	public class ImagesToDiskParticipant : ICallbackParticipant
	{
		public ImagesToDiskParticipant(int bitCount, int width, int height, string outputDirectory, params double[] frameTimes)
		{
			OutputDirectory = outputDirectory;
		}

		public string OutputDirectory { get; private set; }
	}

	/// <summary>Renders a timeline to its participants only, with no audio or video output.</summary>
	public class NullRenderer : IDisposable
	{
		protected ICallbackParticipant[] m_videoParticipants;

		public NullRenderer(DefaultTimeline timeline, ICallbackParticipant[] audioParticipants, params ICallbackParticipant[] videoParticipants)
		{
			m_videoParticipants = videoParticipants;
		}

		public void Render()
		{
			foreach (ICallbackParticipant p in m_videoParticipants)
				if (p is ImagesToDiskParticipant)
					Directory.CreateDirectory(((ImagesToDiskParticipant)p).OutputDirectory);
		}

		public void Dispose()
		{
		}
	}
}
