/*
 * Presents a room's scenes as a button list whose entries are Off, then Scene 1 up to SceneCount,
 * so a list index is the scene number. Discovered reads the mode, and the mode fixes SceneCount.
 * STATUS reports go to Active, which records the scene and the current entry, and to Pressed,
 * which raises onPressed unless the report echoes a recent setPress. setPress sends the scene with
 * channel 0 and stamps last and pressed, which is how that echo is recognised.
 */
namespace SOLNOTEC.Device.Rako
{
    using System;
    using System.Collections.Generic;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    /// <summary>
    /// A room, exposed as a list of buttons, one entry per scene
    /// </summary>
    public class RakoRoom : SOLNOTECListButtonsDevice
    {
        /// <summary>
        /// Icon name paired with every entry that Items returns.
        /// </summary>
        public const string cIcon = "icRemoteButtonYellow";

        /// <summary>
        /// Bridge that setPress sends scene commands through.
        /// </summary>
        private SOLNOTECRako parent;

        private int room;
        /// <summary>
        /// Scene last sent by setPress and the UTC time it was sent; -1 means no press is waiting
        /// for its echo.
        /// </summary>
        private int last = -1;
        private DateTime pressed = DateTime.MinValue;

        private string type = string.Empty;
        private string mode = string.Empty;

        /// <summary>
        /// Four scenes until Discovered reads the mode.
        /// </summary>
        private int scenes = 4;
        /// <summary>
        /// -1 means unknown until the first Active call.
        /// </summary>
        private int scene = -1;
        private bool listed = true;

        /// <summary>
        /// Raised when the active scene changes, carrying the scene number
        /// </summary>
        public Action<RakoRoom, int> onPressed;

        /// <summary>
        /// Creates the room
        /// </summary>
        /// <param name="parent">Owning bridge</param>
        /// <param name="room">Room number</param>
        internal RakoRoom(SOLNOTECRako parent, int room)
        {
            this.parent = parent;

            this.SetRoom(room);

            ID = string.Format(":{0}", room);

            Address = string.Format("{0}", room);
            Manufacturer = "Clipsal";
            Model = "Rako room";

            this.isAvailable = false;

            // isInitialized is set at construction, not on a first report as the light and blind
            // do.
            this.hasCurrent = true;
            this.isInitialized = true;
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
        /// GroupMode attribute
        /// </summary>
        public string Mode
        {
            get
            {
                return this.mode;
            }
        }

        private void SetMode(string value)
        {
            this.mode = value;
        }

        /// <summary>
        /// Number of scenes the room offers
        /// </summary>
        public int SceneCount
        {
            get
            {
                return this.scenes;
            }
        }

        private void SetSceneCount(int value)
        {
            this.scenes = value;
        }

        /// <summary>
        /// Active scene, 0 where the room is off, negative where unknown
        /// </summary>
        public int Scene
        {
            get
            {
                return this.scene;
            }
        }

        private void SetScene(int value)
        {
            this.scene = value;
        }

        /// <summary>
        /// Whether the PIR report included this room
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
            return string.Format("Room {0} {1} GroupMode: {2}, scenes: {3}, active: {4}, {5}",
                this.Room, this.Name, this.Mode, this.SceneCount, this.Scene,
                this.isAvailable ? "Online" : "Offline");
        }

        /// <summary>
        /// Called when discovery has resolved this room
        /// </summary>
        /// <param name="path">Discovered PIR path</param>
        /// <param name="type">GroupType attribute</param>
        /// <param name="mode">GroupMode attribute</param>
        internal void Discovered(string path, string type, string mode)
        {
            this.onConsole?.Invoke(string.Format("{0} Discovered '{1}' type '{2}' mode '{3}'", this.Room, path, type, mode));

            this.SetRoomType(type ?? string.Empty);
            // Mode is trimmed and upper-cased, so the tests below ignore case; ' sep ' becomes
            // 'SEP'.
            this.SetMode((mode ?? string.Empty).Trim().ToUpperInvariant());

            // A mode containing ALL gives 16 scenes; otherwise one containing SEP gives 7, and
            // anything else gives 4. ALL wins when both appear.
            this.SetSceneCount(this.Mode.Contains("ALL") ? 16 : (this.Mode.Contains("SEP") ? 7 : 4));

            // A blank path gives 'Room 5 scenes' for room 5.
            string name = string.IsNullOrWhiteSpace(path) ? string.Format("Room {0}", this.Room) : path.Trim();

            this.Name = name + " scenes";
        }

        /// <summary>
        /// Items to display in the Simpl list
        /// </summary>
        /// <returns>Items</returns>
        public List<string[]> Items()
        {
            this.onConsole?.Invoke("Items() " + this.Name);

            var items = new List<string[]>();

            // Off comes first, so entry 0 is scene 0, matching the index setPress receives.
            items.Add(new[] { "Off", RakoRoom.cIcon });

            for (int scn = 1; scn <= this.SceneCount; scn++)
            {
                items.Add(new[] { string.Format("Scene {0}", scn), RakoRoom.cIcon });
            }

            return items;
        }

        /// <summary>
        /// Updates the active scene from a STATUS report
        /// </summary>
        /// <param name="scene">Active scene, 0 where the room is off</param>
        /// <returns>Whether the report changed anything</returns>
        internal bool Active(int scene)
        {
            this.onConsole?.Invoke(string.Format("{0} Active({1})", this.Name, scene));

            // changed compares the raw scene, so an out-of-range value still counts as a change
            // even though current becomes -1.
            bool changed = (scene != this.Scene);

            this.SetScene(scene);

            // current is -1 for any scene outside 0..SceneCount, for example scene 9 in a 4-scene
            // room.
            this.current = (scene >= 0) && (scene <= this.SceneCount) ? scene : -1;

            return changed;
        }

        /// <summary>
        /// Notifies that a STATUS report is about this room
        /// </summary>
        /// <param name="scene">Active scene, 0 where the room is off</param>
        internal void Pressed(int scene)
        {
            this.onConsole?.Invoke(string.Format("{0} Pressed({1})", this.Name, scene));

            // Out-of-range scenes are dropped without raising onPressed.
            if ((scene < 0) || (scene > this.SceneCount))
            {
                return;
            }

            // A scene pressed here within the last two seconds is not reported again
            if ((scene == this.last) && ((DateTime.UtcNow - this.pressed).TotalSeconds < 2))
            {
                // Clears last so only the first matching report is swallowed. After setPress(2), a
                // report of 2 one second later is swallowed, while a report of 2 three seconds
                // later is raised.
                this.last = -1;

                return;
            }

            this.onPressed?.Invoke(this, scene);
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
        /// Presses a scene, 0 turns the room off
        /// </summary>
        /// <param name="index">Scene number</param>
        /// <param name="values">Unused</param>
        public override void setPress(int index, string[] values)
        {
            this.onConsole?.Invoke(string.Format("{0} setPress({1})", this.Name, index));

            // An index outside 0..SceneCount sends nothing and leaves last and pressed unchanged.
            if ((index < 0) || (index > this.SceneCount))
            {
                return;
            }

            this.last = index;
            this.pressed = DateTime.UtcNow;

            // Sent with channel 0, unlike the per-channel commands of lights and blinds.
            this.parent.sendLevel(this.Room, 0, string.Format("SCENE {0}", index));
        }
    }
}
