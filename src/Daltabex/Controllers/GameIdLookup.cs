/*
 * Maps the Games folder tree to numeric ids for a menu and back to folder paths.
 * GenerateMenuStructureData walks up to three folder levels and encodes each folder's position as
 * decimal digits of a short, and GetPathFromStructureData reads those digits back to pick the same
 * folders by index, so both depend on Directory.GetDirectories returning the same order each time.
 * Folder names also become one-byte content ids from the list stored as GameIDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Daltabex
{
    class GameIdLookup
    {
        private List<string> _Games;

        private string root = PathContainer.Root;

        public GameIdLookup()
        {
            _Games = new List<string>();

            LoadGameList();

            // If loading set the list to null, an empty list is saved in its place and the missing
            // id file is logged.
            if (_Games == null)
            {
                _Games = new List<string>();

                SaveGameList();

                DaltabexCentralController.Instance.LogIssue("No Content id file.", MessageType.Error);
            }
        }

        byte Lookup(string name)
        {
            // Ids are 1-based list positions; an unknown name gives IndexOf -1, so 0.
            return (byte)(_Games.IndexOf(name) + 1);
        }

        public byte[] GenerateMenuStructureData()
        {
            List<byte> data = new List<byte>();

            string[] games = Directory.GetDirectories(root + Path.DirectorySeparatorChar + "Games");

            short x = 0;

            foreach (string game in games)
            {
                // Each entry is a 2-byte id in BitConverter order followed by a 1-byte content id.
                // Games get 11000 + 100x; a game whose folder holds no files nests candidates at
                // id - 10000 + 10y, and likewise levels at candidateId - 1000 + z. Example: game
                // 2, candidate 1, level 3 give 11200, 1210 and 213.
                short id = (short)(11000 + (100 * (x)));
                data.AddRange(BitConverter.GetBytes(id));
                data.Add(Lookup(Path.GetFileName(game)));

                if (Directory.GetFiles(game).Length == 0)
                {
                    string[] candidates = Directory.GetDirectories(game);
                    short y = 0;

                    foreach (string candidate in candidates)
                    {
                        short candidateId = (short)(id - 10000 +(10 * (y)));

                        data.AddRange(BitConverter.GetBytes(candidateId));
                        data.Add(Lookup(Path.GetFileName(candidate)));

                        if (Directory.GetFiles(candidate).Length == 0)
                        {
                            string[] levels = Directory.GetDirectories(candidate);
                            short z = 0;

                            foreach (string level in levels)
                            {
                                data.AddRange(BitConverter.GetBytes((short)(candidateId -1000 + z)));
                                data.Add(Lookup(Path.GetFileName(level)));
                                z++;
                            }
                        }
                        y++;
                    }
                }
                x++;
            }

            return data.ToArray();
        }

        public string GetPathFromStructureData(short structureData)
        {
            string path;

            try
            {
                path = root + Path.DirectorySeparatorChar + "Games";

                // D5 pads to five digits: 213 becomes 00213, so digit 2 picks game 2, the zero at
                // digit 0 goes on to candidate digit 3 = 1, and the zero at digit 1 goes on to
                // level digit 4 = 3. 11200 stops after the game and 1210 after the candidate.
                string data = structureData.ToString("D5");

                string[] paths = Directory.GetDirectories(path);
                path = paths[int.Parse(data[2].ToString())];

                if (data[0].Equals('0'))
                {
                    paths = Directory.GetDirectories(path);
                    path = paths[int.Parse(data[3].ToString())];

                    if (data[1].Equals('0'))
                    {
                        paths = Directory.GetDirectories(path);
                        path = paths[int.Parse(data[4].ToString())];
                    }
                }
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException || ex is IndexOutOfRangeException)
            {
                // Only a missing folder or an index past the folder count ends here; other errors
                // propagate.
                DaltabexCentralController.Instance.LogIssue("Invalid structure path lookup.", MessageType.Warning);

                return null;
            }

            return path;
        }

        void SaveGameList()
        {
            XmlPersister.Save(string.Empty, "GameIDs", ref _Games);
        }

        void LoadGameList()
        {
            XmlPersister.Load(string.Empty, "GameIDs", ref _Games);
        }
    }
}
