/*
 * Serves video media from the file-system image cache by returning a still image in place of the
 * video. For .wmv files it keeps a hidden frames folder next to the video and uses Splicer to
 * render frame0.jpg whenever that file is missing or older than the video. It then returns that
 * image, wrapped in the cache's crypto stream when one is set. Other files go through the base
 * image handling, and processing a media file also records a preview URL on the video object.
 */
using System;
using System.IO;
using Swaf;
using Swaf.Container;
using Swaf.Xml;
using Swaf.BizObj;
using Swaf.BGuid;
using Alronia;
using ICSharpCode.SharpZipLib.Zip;
using Splicer.Timeline;
using Splicer.Renderer;

namespace MediaCache {
	public class VideoImageCache : FileSysImageCache {
		public VideoImageCache(LineInfoXmlElement req, XmlCatalogContainerNode.NameInfo catalogName) : base(req, catalogName) { }

		#region property accessors
		protected override string MediaBizObjType { get { return "VideoMedia"; } }
		#endregion

		#region protected methods
		protected override MediaStream retrieveImageStream(string name, IBizObj scaleOptions, IBizObj imgAdjInfo) {
			// A missing or empty name, or a computed path that does not exist, yields null rather
			// than an exception.
			if (name == null || name == "")
				return null;

			string fullName = calcName(name, scaleOptions, imgAdjInfo);
			if (!File.Exists(fullName))
				return null;

			if (fullName.EndsWith(".wmv")) {
				FileInfo fi = new FileInfo(fullName);
				// For a video at dir/clip.wmv the frame lands at
				// dir/frames/clip.wmv.frames/frame0.jpg, with both folders marked hidden;
				// CreateDirectory leaves existing folders in place.
				DirectoryInfo di = new DirectoryInfo(Cmn.pathCombine(fi.DirectoryName, "frames"));
				Directory.CreateDirectory(di.FullName);
				di.Attributes |= FileAttributes.Hidden;

				di = new DirectoryInfo(Cmn.pathCombine(fi.DirectoryName, "frames", fi.Name + ".frames"));
				Directory.CreateDirectory(di.FullName);
				di.Attributes |= FileAttributes.Hidden;

				string frame0FileName = Cmn.pathCombine(di.FullName, "frame0.jpg");
				// The frame is regenerated only when it is absent or its UTC write time is older
				// than the video's, so replacing the video refreshes its frame.
				if (!File.Exists(frame0FileName) || File.GetLastWriteTimeUtc(frame0FileName) < File.GetLastWriteTimeUtc(fullName)) {
					try {
						using (DefaultTimeline timeline = new DefaultTimeline()) {
							IGroup group = timeline.AddVideoGroup(24, 640, 480);
							ITrack videoTrack = group.AddTrack();
							IClip clip = timeline.AddVideo(fullName, 0, 1, 2);

							using (NullRenderer renderer = new NullRenderer(timeline, null, new ImagesToDiskParticipant(24, 640, 480, di.FullName, 0)))
								renderer.Render();
						}
					} catch (Exception ex) {
						//uh-oh, something went wrong. bad video file, av format not supported, etc.
						throw new MediaCacheException(string.Format("Unable to generate image from video frame on file: {0}", fullName), ex);
					}
				}

				if (File.Exists(frame0FileName)) {
					//return a stream to the contents of the frame0.jpg file.
					Stream strm = new FileStream(frame0FileName, FileMode.Open, FileAccess.Read);
					if (myCrypto != null)
						strm = myCrypto.createCryptoStream(strm);

					FileInfo fi2 = new FileInfo(frame0FileName);
					// The relative name combines the frames folder name with the file name, for
					// example clip.wmv.frames and frame0.jpg.
					string rltName = Cmn.pathCombine(fi2.Directory.Name, fi2.Name);
					return new MediaStream(Path.GetExtension(frame0FileName), strm, rltName);
				}

				// Reached when rendering finished without producing frame0.jpg.
				return null;
			}

			return base.retrieveImageStream(name, scaleOptions, imgAdjInfo);
		}//end method retrieveImageStream

		protected override void processMediaFile(FileInfo fi, IBizObj imgObj, string namePrefix, string previewSize) {
			// The base receives null in place of previewSize, and the preview URL is set
			// afterwards.
			base.processMediaFile(fi, imgObj, namePrefix, null);
			string previewUrl = String.Format("{0}{1}/{2}", PreviewBaseUrl, imgObj.get("location"), imgObj.get("name"));
			// Strips a trailing .image; the cut uses the length of "images", which is also six
			// characters, so ".../clip.wmv.image" becomes ".../clip.wmv".
			if (previewUrl.EndsWith(".image"))
				previewUrl = previewUrl.Substring(0, previewUrl.Length - "images".Length);
			imgObj.put("previewUrl", previewUrl);
		}
		#endregion
	}
}
