/*
 * Models one window covering as a cover device. Discovered fills in its area, type, category,
 * model and name, and that call also sets hasPosition. Position and Available take STATUS reports,
 * and each returns whether anything changed so the caller can decide whether to publish. Every
 * command goes out through the parent's Command with this blind's room and channel. The
 * hasPosition flag decides two things: how a reported level is read, and whether a command is a
 * fade or LEVEL command or one of the fixed scene numbers below.
 */
namespace SOLNOTEC.Device.Rako
{
    using System;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    /// <summary>
    /// A single window covering, addressed by room and channel
    /// </summary>
    public class RakoBlind : SOLNOTECCoverDevice
    {
        /// <summary>
        /// Used by setOpen, setStop and setClose only when hasPosition is false.
        /// </summary>
        public const int cOpenScene = 2;
        public const int cStopScene = 3;
        public const int cCloseScene = 4;

        /// <summary>
        /// Bridge that every command is sent through, together with Room and Channel.
        /// </summary>
        private SOLNOTECRako parent;

        private int room;
        private int channel;

        private string area = string.Empty;
        private string type = string.Empty;
        private bool listed = true;

        /// <summary>
        /// Creates the blind
        /// </summary>
        /// <param name="parent">Owning bridge</param>
        /// <param name="room">Room number</param>
        /// <param name="channel">Channel number</param>
        internal RakoBlind(SOLNOTECRako parent, int room, int channel)
        {
            this.parent = parent;

            this.SetRoom(room);
            this.SetChannel(channel);

            // ID carries a leading colon and Address does not, so room 5 channel 2 gives ':5/2'
            // and '5/2'.
            ID = string.Format(":{0}/{1}", room, channel);

            Address = string.Format("{0}/{1}", room, channel);
            Manufacturer = "Clipsal";
            
            // Starting category only; Discovered replaces it once the GroupType is known.
            Category = SOLNOTECCoverCat.shade;

            // Stop and transition are advertised whether or not the blind has a position; without
            // one they are served by scene commands.
            this.hasStop = true;
            this.hasTransition = true;
            // Among this class's members, only Available changes this after construction.
            this.isAvailable = false;
        }

        /// <summary>
        /// Room number
        /// </summary>
        public int Room
        {
            get
            {
                return this.room;
            }
        }

        private void SetRoom(int value)
        {
            this.room = value;
        }

        /// <summary>
        /// Channel number
        /// </summary>
        public int Channel
        {
            get
            {
                return this.channel;
            }
        }

        private void SetChannel(int value)
        {
            this.channel = value;
        }

        /// <summary>
        /// The room's Rako area
        /// </summary>
        public string Area
        {
            get
            {
                return this.area;
            }
        }

        private void SetArea(string value)
        {
            this.area = value;
        }

        /// <summary>
        /// GroupType attribute
        /// </summary>
        public string RoomType
        {
            get
            {
                return this.type;
            }
        }

        private void SetRoomType(string value)
        {
            this.type = value;
        }

        /// <summary>
        /// Whether the PIR report included this blind
        /// </summary>
        public bool isListed
        {
            get
            {
                return this.listed;
            }
        }

        /// <summary>
        /// Updates the listed flag
        /// </summary>
        /// <param name="value">Listed value</param>
        internal void Listed(bool value)
        {
            this.listed = value;
        }

        /// <summary>
        /// Provides formatted details
        /// </summary>
        /// <returns>Formatted string</returns>
        public override string ToString()
        {
            return string.Format("Room {0} Channel {1} {2} GroupType: {3}, state: {4}, Position: {5}, {6}",
                this.Room, this.Channel, this.Name, this.RoomType,
                this.state, this.position, this.isAvailable ? "Online" : "Offline");
        }

        /// <summary>
        /// Called when discovery has resolved this channel
        /// </summary>
        /// <param name="path">Discovered PIR path</param>
        /// <param name="area">Area name</param>
        /// <param name="type">GroupType attribute</param>
        /// <param name="hasPosition">Whether GetStatus returned a position</param>
        internal void Discovered(string path, string area, string type, bool hasPosition)
        {
            this.onConsole?.Invoke(string.Format("{0}/{1} Discovered '{2}' area '{3}' type '{4}' hasPosition {5}", this.Room, this.Channel, path, area, type, hasPosition));

            // Null area or type become empty strings, so RoomType.StartsWith and the name fallback
            // below never see null.
            this.SetArea(area ?? string.Empty);
            this.SetRoomType(type ?? string.Empty);
            this.hasPosition = hasPosition;

            // The prefix test ignores case, so 'shade_room2' counts as a shade; any other type,
            // including an empty one, makes the blind a plain blind.
            bool shade = this.RoomType.StartsWith("Shade_Room", StringComparison.OrdinalIgnoreCase);
            this.Category = shade ? SOLNOTECCoverCat.shade : SOLNOTECCoverCat.blind;
            this.Model = shade
                ? (hasPosition ? "Rako shade + tilt" : "Rako shade")
                : (hasPosition ? "Rako blind + tilt" : "Rako blind");

            // composeName is given the path, then the area, then a two-digit channel label such as
            // 'Channel 07' for channel 7.
            this.Name = SOLNOTECRako.composeName(path, this.Area, string.Format("Channel {0:d2}", this.Channel));
        }

        /// <summary>
        /// Updates position from a STATUS report, level 0..255
        /// </summary>
        /// <param name="level">Closed level</param>
        /// <returns>Whether the report changed anything</returns>
        internal bool Position(int level)
        {
            this.onConsole?.Invoke(string.Format("{0} Position({1})", this.Name, level));

            // Clamps the level to 0..255 and scales it to a closed fraction. For example, 128
            // gives about 0.502, and 300 is treated as 255, giving 1.0.
            double fraction = Math.Max(0, Math.Min(255, level)) / 255.0;

            if (!this.hasPosition)
            {
                // A plain roller shade reports only whole states
                fraction = (fraction > 0) ? 1 : 0;
            }

            // A difference below 0.004 of full travel is not reported as a change, while a move
            // from 128 to 130 (about 0.0078) is; any report made while isInitialized is false
            // counts as a change.
            bool changed = !this.isInitialized || (Math.Abs(fraction - this.position) >= 0.004);

            this.position = fraction;
            // Within 0.004 of either end the blind reads as fully open or fully closed, and level
            // 128 reads as transitioning. Without a position the fraction is exactly 0 or 1, so
            // the blind never reads as transitioning.
            this.state = (fraction <= 0.004) ? SOLNOTECMoveState.open
                : (fraction >= 0.996) ? SOLNOTECMoveState.closed
                : SOLNOTECMoveState.transitioning;
            // isOn mirrors fully closed, so a half-closed blind reads as off.
            this.isOn = (this.state == SOLNOTECMoveState.closed);

            this.isInitialized = true;

            return changed;
        }

        /// <summary>
        /// Updates availability
        /// </summary>
        /// <param name="value">Available value</param>
        /// <returns>Whether the value changed</returns>
        internal bool Available(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0} Available({1})", this.Name, value));

            // Compared before assignment so the caller learns whether the new availability needs
            // publishing.
            bool changed = (value != this.isAvailable);

            this.isAvailable = value;

            return changed;
        }

        /// <summary>
        /// Runs the open scene, which a roller shade has no other way to open
        /// </summary>
        public override void setOpen()
        {
            this.onConsole?.Invoke(string.Format("{0} setOpen() hasPosition {1}", this.Name, this.hasPosition));

            // A positionable blind gets FADE_UP; one without a position runs the open scene
            // instead.
            this.parent.sendLevel(this.Room, this.Channel, this.hasPosition ? "FADE_UP" : string.Format("SCENE {0}", RakoBlind.cOpenScene));
        }

        /// <summary>
        /// Runs the close scene, which a roller shade has no other way to close
        /// </summary>
        public override void setClose()
        {
            this.onConsole?.Invoke(string.Format("{0} setClose() hasPosition {1}", this.Name, this.hasPosition));

            // A positionable blind gets FADE_DOWN; one without a position runs the close scene
            // instead.
            this.parent.sendLevel(this.Room, this.Channel, this.hasPosition ? "FADE_DOWN" : string.Format("SCENE {0}", RakoBlind.cCloseScene));
        }

        /// <summary>
        /// Runs the stop scene
        /// </summary>
        public override void setStop()
        {
            this.onConsole?.Invoke(string.Format("{0} setStop() hasPosition {1}", this.Name, this.hasPosition));

            // A positionable blind gets FADE_STOP; one without a position runs the stop scene
            // instead.
            this.parent.sendLevel(this.Room, this.Channel, this.hasPosition ? "FADE_STOP" : string.Format("SCENE {0}", RakoBlind.cStopScene));
        }

        /// <summary>
        /// Drives the blind to a position
        /// </summary>
        /// <param name="value">Closed fraction, 1.0 is fully closed</param>
        public override void setPosition(double value)
        {
            this.onConsole?.Invoke(string.Format("{0} setPosition({1}) hasPosition {2}", this.Name, value, this.hasPosition));

            if (!this.hasPosition)
            {
                // A roller shade has no absolute position, only up and down
                return;
            }

            // Clamps the fraction to 0..1 and scales it to the 0..255 level used by STATUS. For
            // example, 0.5 gives 128, because Math.Round rounds 127.5 to the even 128.
            int target = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, value)) * 255);

            this.parent.sendLevel(this.Room, this.Channel, string.Format("LEVEL {0}", target));
        }
    }
}
