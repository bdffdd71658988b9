using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace RealtimeVideoProjector
{
    /// <summary>
    /// Class to provide track information
    /// </summary>
    [DataContract]
    public class TrackInformation
    {
        /// <summary>
        /// the events of the track
        /// </summary>
        [DataMember]
        public List<EventInformation> events;
        /// <summary>
        /// the ID of the track
        /// </summary>
        [DataMember]
        public Guid id;
        public TrackInformation()
        {
            events = new List<EventInformation>();
        }
    }
    /// <summary>
    /// Infos about an event
    /// </summary>
    [DataContract]
    public class EventInformation
    {
        /// <summary>
        /// event type
        /// </summary>
        [DataMember]
        public int EventType;
        /// <summary>
        /// data of the event
        /// </summary>
        [DataMember]
        public String eventData;

        /// <summary>
        /// id of the event
        /// </summary>
        [DataMember]
        public Guid id;
        public EventInformation()
        {
        }
    }

    /// <summary>
    /// Class to provide settings information
    /// </summary>
    [DataContract]
    public class RealTimeVideoSettings
    {
        /// <summary>
        /// Output monitor
        /// </summary>
        [DataMember]
        public Int32 Montitor;

        /// <summary>
        /// Width of the output monitor
        /// </summary>
        [DataMember]
        public double width;

        /// <summary>
        /// Height of the output monitor
        /// </summary>
        [DataMember]
        public double height;

        /// <summary>
        /// X offset of the output monitor
        /// </summary>
        [DataMember]
        public double shiftX;

        /// <summary>
        /// Y offset of the output monitor
        /// </summary>
        [DataMember]
        public double shiftY;

        /// <summary>
        /// Windowed mode
        /// </summary>
        [DataMember]
        public bool windowed;

        /// <summary>
        /// Windowed mode will be bordered
        /// </summary>
        [DataMember]
        public bool showBorder;

        /// <summary>
        /// Rotation of the output monitor
        /// </summary>
        [DataMember]
        public double rotation;

        /// <summary>
        /// Screw Y of the output monitor
        /// </summary>
        [DataMember]
        public double screwY;

        /// <summary>
        /// Screw X of the output monitor
        /// </summary>
        [DataMember]
        public double screwX;
        
        /// <summary>
        /// Defines the audio mode
        /// </summary>
        [DataMember]
        public Int32 audioMode;
        /// <summary>
        /// Whether media is loaded into memory.
        /// </summary>
        [DataMember]
        public bool loadInRam;
    }
}    
