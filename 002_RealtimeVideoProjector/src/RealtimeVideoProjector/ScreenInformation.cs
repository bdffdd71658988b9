/*
 * Describes one display as a data contract, with position, size and flags, so that screen lists
 * can pass between processes through the projector service.
 */
using System;
using System.Runtime.Serialization;

namespace RealtimeVideoProjector
{
    /// <summary>
    /// Screen information for mapping different displays
    /// </summary>
    [DataContract]
    public class ScreenInformation
    {
        [DataMember]
        public Int32 index;
        [DataMember]
        public Int32 x;
        [DataMember]
        public Int32 y;
        [DataMember]
        public Int32 width;
        [DataMember]
        public Int32 height;
        [DataMember]
        public Boolean primary;
        [DataMember]
        public Boolean selected;
        /// <summary>
        /// Base.StageGetScreens joins these names with no separator between them.
        /// </summary>
        [DataMember]
        public String deviceName;
    }
}
