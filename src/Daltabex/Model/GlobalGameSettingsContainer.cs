/*
 * Maps game paths to settings strings, which are stored through XmlPersister under the name
 * GameSettings. The constructor loads the list and replaces a null result with an empty one.
 * SetSettings removes every entry for the path, adds the new one and saves the whole list.
 */
using System.Collections.Generic;

namespace Daltabex
{
    public class GameSettings
    {
        public string PathToGame;
        public string Settings;
    }

    class GlobalGameSettingsContainer
    {
        private List<GameSettings> _Settings;

        public GlobalGameSettingsContainer()
        {
            _Settings = new List<GameSettings>();

            XmlPersister.Load(string.Empty, "GameSettings", ref _Settings);

            if (_Settings == null)
            {
                _Settings = new List<GameSettings>();
            }
        }

        public void SetSettings(string pathToGame, string settings)
        {
            _Settings.RemoveAll(s => s.PathToGame == pathToGame);
            _Settings.Add(new GameSettings { PathToGame = pathToGame, Settings = settings });

            XmlPersister.Save(string.Empty, "GameSettings", ref _Settings);
        }

        public string GetGameSettings(string pathToGame)
        {
            GameSettings found = _Settings.Find(s => s.PathToGame == pathToGame);

            // An unknown path gives an empty string rather than null.
            return found == null ? string.Empty : found.Settings;
        }
    }
}
