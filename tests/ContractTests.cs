/*
 * Round-trips one track holding one event through a DataContractSerializer built for track arrays,
 * and checks that the event's type, data and id come back equal.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Xunit;

namespace RealtimeVideoProjector.Tests
{
    public class ContractTests
    {
        [Fact]
        public void TrackEventsCrossTheWire()
        {
            var track = new TrackInformation { id = Guid.NewGuid() };
            track.events.Add(new EventInformation { EventType = 2, eventData = "clip.rtv", id = Guid.NewGuid() });
            var serializer = new DataContractSerializer(typeof(TrackInformation[]));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new[] { track });
            // Rewinds the stream so ReadObject starts at the first written byte.
            stream.Position = 0;

            EventInformation received = ((TrackInformation[])serializer.ReadObject(stream))[0].events[0];
            Assert.Equal(2, received.EventType);
            Assert.Equal("clip.rtv", received.eventData);
            Assert.Equal(track.events[0].id, received.id);
        }
    }
}
