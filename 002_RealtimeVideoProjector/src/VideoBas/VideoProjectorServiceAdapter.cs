using System.ServiceModel;

namespace VideoBas
{
	/// <summary>
	/// Adapter as a wrapper of the projector service class
	/// </summary>
	public class VideoProjectorServiceAdapter
	{

		/// <summary>
		/// The WCF channel to the projector program.
		/// </summary>
		public RealtimeVideoProjector.IVideoProjectorService Instance;
		public VideoProjectorServiceAdapter(RealtimeVideoProjector.IVideoProjectorService service)
		{
			Instance = service;
		}
	}
}
