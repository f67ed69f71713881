// Stand-in for Splicer's timeline types (Splicer.Timeline), used by the media cache to take
// snapshots of videos. Only the members the code calls; no video is decoded, so the length of a
// whole file is unknown (0).
using System;

namespace Splicer.Timeline
{
	public interface IGroup
	{
		ITrack AddTrack();
	}

	public interface ITrack
	{
	}

	public interface IClip
	{
		double Duration { get; }
	}

	public class DefaultTimeline : IDisposable
	{
		public IGroup AddVideoGroup(int bitCount, int width, int height)
		{
			return new Group();
		}

		public IClip AddVideo(string fileName)
		{
			return new Clip(0);
		}

		public IClip AddVideo(string fileName, double offset, double clipStart, double clipEnd)
		{
			return new Clip(clipEnd - clipStart);
		}

		public void Dispose()
		{
		}

		protected class Group : IGroup
		{
			public ITrack AddTrack() { return new Track(); }
		}

		protected class Track : ITrack
		{
		}

		protected class Clip : IClip
		{
			public Clip(double duration) { Duration = duration; }
			public double Duration { get; private set; }
		}
	}
}
