/*
 * Renders evenly spaced still frames from a video into the same hidden frames folder layout that
 * the media cache uses, one frame per computed offset.
 */
using Swaf;
using Swaf.BGuid;
using Swaf.Xml;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;
using System.IO;
using Splicer.Timeline;
using Splicer.Renderer;

namespace MediaCacheAdmin {
	public class VideoProcessingBizRules : Alronia.BaseBizRules {
		public void getVideoSnapshots(IApplication app, IRuleContext context, string videoFileName, double startOffset, int numShots) {
			FileInfo fi = new FileInfo(videoFileName);
			DirectoryInfo di = new DirectoryInfo(Cmn.pathCombine(fi.DirectoryName, "frames"));
			Directory.CreateDirectory(di.FullName);
			di.Attributes |= FileAttributes.Hidden;

			di = new DirectoryInfo(Cmn.pathCombine(fi.DirectoryName, "frames", fi.Name + ".frames"));
			Directory.CreateDirectory(di.FullName);
			di.Attributes |= FileAttributes.Hidden;

			using (DefaultTimeline timeline = new DefaultTimeline()) {
				IGroup group = timeline.AddVideoGroup(24, 640, 480);
				ITrack videoTrack = group.AddTrack();
				IClip clip = timeline.AddVideo(videoFileName);
				double duration = clip.Duration;
				// Offsets start at startOffset and step by duration/numShots, so a 60 second clip
				// with numShots 4 and startOffset 2 gives 2, 17, 32 and 47. A numShots of zero
				// gives an empty offset array.
				double diff = duration / numShots;
				double[] offsets = new double[numShots];
				for (int i = 0; i < numShots; i++)
					offsets[i] = startOffset + diff * i;

				using (NullRenderer renderer = new NullRenderer(timeline, null, new ImagesToDiskParticipant(24, 640, 480, di.FullName, offsets)))
					renderer.Render();
			}
		}
	}
}
