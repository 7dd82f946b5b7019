using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneLix
{
    // Everything that differs between the boards the app can flash.
    public class BoardSpec
    {
        public string Id;                             // cli id

        public string Name;                           // human label

        public string Protocol;                       // upload protocol: stk500v1, stk500v2, avr109, esptool, uf2 ...

        public string Signature;                      // expected device signature (hex), where the protocol checks one

        public string Output;                         // the image format: hex, bin or uf2

        public string Mcu;                            // the chip, as the uploaders name it
        public int UploadBaud;

        /// <summary>
        /// Mcu isn't a constructor parameter, so it stays null unless assigned.
        /// </summary>
        public BoardSpec(string id, string name, string protocol, int uploadBaud, string signature, string output)
        { Id = id; Name = name; Protocol = protocol; UploadBaud = uploadBaud; Signature = signature; Output = output; }
    }

    public static class BoardSpecs
    {
        // the built-in boards, in table order
        static readonly List<BoardSpec> Builtin = new List<BoardSpec>();

        static Dictionary<string, BoardSpec> Build()
        {
            var m = new Dictionary<string, BoardSpec>();
            // A repeated id would replace the dictionary entry but appear twice in Builtin.
            Action<BoardSpec> add = b => { m[b.Id] = b; Builtin.Add(b); };

            add(new BoardSpec("uno", "Arduino Uno", "stk500v1", 115200, "1E950F", "hex"));
            add(new BoardSpec("nano", "Arduino Nano", "stk500v1", 115200, "1E950F", "hex"));
            // Flasher tries only this baud for a stk500v1 board not at 115200.
            add(new BoardSpec("nano_old", "Arduino Nano (old bootloader)", "stk500v1", 57600, "1E950F", "hex"));
            add(new BoardSpec("mega", "Arduino Mega 2560", "stk500v2", 115200, "1E9801", "hex"));
            add(new BoardSpec("leonardo", "Arduino Leonardo", "avr109", 57600, "1E9587", "hex"));
            add(new BoardSpec("micro", "Arduino Micro", "avr109", 57600, "1E9587", "hex"));
            add(new BoardSpec("esp32", "ESP32 Dev Module", "esptool", 921600, null, "bin"));
            add(new BoardSpec("esp8266", "ESP8266 NodeMCU", "esptool", 115200, null, "bin"));
            // UploadBaud 0 for UF2 boards, which take no serial baud.
            add(new BoardSpec("pico", "Raspberry Pi Pico", "uf2", 0, null, "uf2"));
            add(new BoardSpec("picow", "Raspberry Pi Pico W", "uf2", 0, null, "uf2"));
            return m;
        }

        static readonly Dictionary<string, BoardSpec> All = Build();

        // The built-in spec for the id, else the board catalogue's.
        public static BoardSpec Get(string id)
        {
            BoardSpec s;
            if (id != null && All.TryGetValue(id, out s)) return s;
            // A built-in id always shadows a catalogue entry with the same id.
            return BoardCatalog.Get(id);
        }

        // Whether the id is one of the built-in boards.
        public static bool IsBuiltin(string id) { return id != null && All.ContainsKey(id); }

        // Every board known in this process: the built-ins first, then each board document's one.
        public static List<BoardSpec> Known()
        {
            // This is a copy, so callers can't change Builtin.
            var known = new List<BoardSpec>(Builtin);
            foreach (var b in BoardCatalog.All())
                if (!All.ContainsKey(b.Id)) known.Add(b);
            return known;
        }
    }
}
