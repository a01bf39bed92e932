/*
 * Drives a lighting device over HTTP by appending one command character to a fixed URL for each
 * request. Presets are sent as their enum value cast to a char, and speed changes repeat one
 * letter per step. Every request starts asynchronously and its response is closed in a callback.
 */
using System;
using System.Net;

namespace Daltabex
{
    internal class DMXController : IDisposable
    {
        void Start()
        {
            StartPreset(Presets.NONE);
        }

        public void Dispose()
        {
            // Resends the current preset and blocks at most 5000 ms until that request finishes.
            ConsumeURL(URL + ((char)_CurrentSet)).AsyncWaitHandle.WaitOne(5000);
        }

        static string URL = "http://" + PathContainer.Instance.DMXAddress + "/live.htm?O";

        Presets _CurrentSet = Presets.NONE;

        bool _Shutdown = false;

        public void StartPreset(Presets preset)
        {
            // Repeating the active preset sends nothing.
            if (_CurrentSet == preset)
                return;

            _CurrentSet = preset;

            ConsumeURL(URL + ((char)_CurrentSet));
        }

        public void IncreaseSpeed(int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                ConsumeURL(URL + "k");
            }
        }

        public void DecreaseSpeed(int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                ConsumeURL(URL + "j");
            }
        }

        public void ResetSpeed()
        {
            ConsumeURL(URL + "l");
        }

        IAsyncResult ConsumeURL(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            return request.BeginGetResponse(ar =>
            {
                // Error responses are closed and otherwise ignored.
                try
                {
                    request.EndGetResponse(ar).Close();
                }
                catch (WebException e)
                {
                    e.Response?.Close();
                }
            }, request);
        }
    }
}
