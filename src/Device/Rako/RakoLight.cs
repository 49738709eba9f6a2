/*
 * Models one light, relay or plug as a light device whose level is held as I, a fraction of the
 * 0..255 device range. Discovered sets the channel type, whether the channel is switched, whether
 * it dims, its name and its per-scene levels. Get Status reports then arrive through Level and
 * Available, and each returns whether anything changed. setOn, setOff and setI all go through Set,
 * which clamps the level, remembers the last non-zero level and sends either a LEVEL or a SCENE
 * command through the parent. Level and Set share lastOn, so setOn restores the most recent
 * brightness whichever side last recorded it.
 */
namespace SOLNOTEC.Device.Rako
{
    using System;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    /// <summary>
    /// A single light, relay or plug, addressed by room and channel
    /// </summary>
    public class RakoLight : SOLNOTECLightDevice
    {
        /// <summary>
        /// Bridge that every command is sent through, together with Room and Channel.
        /// </summary>
        private SOLNOTECRako parent;

        private int room;
        private int channel;

        private string area = string.Empty;
        private string type = string.Empty;
        private bool switched;
        private bool listed = true;

        /// <summary>
        /// Starts at full, so setOn with no prior report or command turns a dimmable light fully
        /// on.
        /// </summary>
        private int lastOn = 255;

        // The level each room scene sets this channel to, taken from the configuration
        private int[] scene = new int[16];

        /// <summary>
        /// Creates the light
        /// </summary>
        /// <param name="parent">Owning bridge</param>
        /// <param name="room">Room number</param>
        /// <param name="channel">Channel number</param>
        internal RakoLight(SOLNOTECRako parent, int room, int channel)
        {
            this.parent = parent;

            this.SetRoom(room);
            this.SetChannel(channel);

            ID = string.Format(":{0}/{1}", room, channel);

            Address = string.Format("{0}/{1}", room, channel);
            Manufacturer = "Clipsal";

            // Declares the device range as 0..255, matching the levels handled by Level and Set.
            this.IScale.deviceMin = 0;
            this.IScale.deviceMax = 255;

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
        /// ChannelType attribute
        /// </summary>
        public string ChannelType
        {
            get
            {
                return this.type;
            }
        }

        private void SetChannelType(string value)
        {
            this.type = value;
        }

        /// <summary>
        /// Whether the channel is a relay or plug that ignores commands between 0 and 255
        /// </summary>
        public bool isSwitchRoom
        {
            get
            {
                return this.switched;
            }
        }

        private void Switched(bool value)
        {
            this.switched = value;
        }

        /// <summary>
        /// Whether the PIR report included this light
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
            return string.Format("Room {0} Channel {1} {2} ChannelType: {3}, state: {4}, I: {5}, {6}",
                this.Room, this.Channel, this.Name, this.ChannelType,
                this.isOn ? "on" : "off", this.I, this.isAvailable ? "Online" : "Offline");
        }

        /// <summary>
        /// Called when discovery has resolved this channel
        /// </summary>
        /// <param name="path">Discovered PIR path</param>
        /// <param name="area">Area name</param>
        /// <param name="type">ChannelType attribute</param>
        /// <param name="isSwitch">isSwitchRoom attribute</param>
        /// <param name="levels">Level each room scene sets this channel to</param>
        internal void Discovered(string path, string area, string type, bool isSwitch, int[] levels)
        {
            this.onConsole?.Invoke(string.Format("{0}/{1} Discovered '{2}' area '{3}' type '{4}' isSwitch {5}", this.Room, this.Channel, path, area, type, isSwitch));

            // Null area or type become empty strings, so the type comparison and the name fallback
            // never see null.
            this.SetArea(area ?? string.Empty);
            this.SetChannelType(type ?? string.Empty);
            this.Switched(isSwitch);

            // A channel dims only if it is not switched and its type is 'PWMrgb' in any case;
            // every other type, and every switched channel, is on/off only.
            this.isDimmable = !isSwitch && this.ChannelType.Equals("PWMrgb", StringComparison.OrdinalIgnoreCase);
            this.Model = this.isDimmable ? "Rako dimmable light" : "Rako switched light";

            // composeName is given the path, then the area, then a two-digit label such as 'Channel
            // 03'.
            this.Name = SOLNOTECRako.composeName(path, this.Area, string.Format("Channel {0:d2}", this.Channel));

            // A fresh array on each discovery, so a shorter levels array leaves the remaining
            // scenes at 0 instead of keeping older values. Entries past the sixteenth are ignored,
            // and a null array leaves every scene at 0.
            this.scene = new int[16];

            if (levels != null)
            {
                Array.Copy(levels, this.scene, Math.Min(16, levels.Length));
            }
        }

        /// <summary>
        /// Applies a level from the periodic Get Status report
        /// </summary>
        /// <param name="level">Level, 0..255</param>
        /// <returns>Whether the report changed anything</returns>
        internal bool Level(int level)
        {
            this.onConsole?.Invoke(string.Format("{0} Level({1})", this.Name, level));

            // Clamps the level, then maps it to I. A dimmable light at 128 gets about 0.502; a
            // non-dimmable light gets 1 for any level above 0.
            int clamped = Math.Max(0, Math.Min(255, level));
            bool on = (clamped > 0);
            double fraction = this.isDimmable ? clamped / 255.0 : (on ? 1 : 0);

            // The 0.002 threshold is below one step (1/255 is about 0.0039), so any level change
            // on a dimmable light counts, as does any change of on state or a report made while
            // isInitialized is false.
            bool changed = (!this.isInitialized) || (on != this.isOn) || (Math.Abs(fraction - this.I) >= 0.002);

            // Only non-zero levels are remembered, so turning off keeps the previous brightness
            // for setOn.
            if (on)
            {
                this.lastOn = clamped;
            }

            this.I = fraction;
            this.isOn = on;

            this.isInitialized = true;

            return changed;
        }

        /// <summary>
        /// Level a room scene sets this channel to, from the configuration
        /// </summary>
        /// <param name="scene">Scene number, 0 for off</param>
        /// <returns>Level, or a negative value where the scene is unknown</returns>
        internal int SceneValue(int scene)
        {
            this.onConsole?.Invoke(string.Format("{0} SceneValue({1})", this.Name, scene));

            // Scene 0 is off, and always gives level 0 with no lookup.
            if (scene == 0)
            {
                return 0;
            }

            // Numbers outside 1..16 return -1, so a caller can tell an unknown scene from a real
            // level of 0.
            if ((scene < 1) || (scene > 16))
            {
                return -1;
            }

            // Scene n is stored at index n-1, so scene 3 reads scene[2].
            return this.scene[scene - 1];
        }

        /// <summary>
        /// Updates availability
        /// </summary>
        /// <param name="value">Available value</param>
        /// <returns>Whether the value changed</returns>
        internal bool Available(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0} Available({1})", this.Name, value));

            bool changed = (value != this.isAvailable);

            this.isAvailable = value;

            return changed;
        }

        /// <summary>
        /// Turns the light on at the last level it was on at
        /// </summary>
        public override void setOn()
        {
            this.onConsole?.Invoke(string.Format("{0} setOn() level {1}", this.Name, this.lastOn));

            // A non-dimmable light always goes to 255 instead of a remembered level.
            this.Set(this.isDimmable ? this.lastOn : 255);
        }

        /// <summary>
        /// Turns the light off
        /// </summary>
        public override void setOff()
        {
            this.onConsole?.Invoke(this.Name + " setOff()");

            this.Set(0);
        }

        /// <summary>
        /// Sets the light level from I
        /// </summary>
        public override void setI()
        {
            this.onConsole?.Invoke(string.Format("{0} setI({1})", this.Name, this.I));

            this.Set(this.isDimmable ? (int)Math.Round(this.I * 255) : ((this.I > 0) ? 255 : 0));
        }

        /// <summary>
        /// Sets a level directly
        /// </summary>
        /// <param name="value">Level, 0..255</param>
        private void Set(int value)
        {
            this.onConsole?.Invoke(string.Format("{0} Set({1})", this.Name, value));

            // Clamps the level, so -5 is sent as 0 and 400 as 255.
            int clamped = Math.Max(0, Math.Min(255, value));

            // Records the level before sending, so a later setOn repeats it even if no report has
            // come back.
            if (clamped > 0)
            {
                this.lastOn = clamped;
            }

            // A switched channel gets SCENE 1 for any positive level and SCENE 0 for zero; any
            // other channel gets the clamped level, for example LEVEL 128.
            if (this.isSwitchRoom)
            {
                this.parent.sendLevel(this.Room, this.Channel, string.Format("SCENE {0}", (clamped > 0) ? 1 : 0));
            }
            else
            {
                this.parent.sendLevel(this.Room, this.Channel, string.Format("LEVEL {0}", clamped));
            }
        }
    }
}
