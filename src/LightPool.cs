using System.Collections.Generic;

namespace Sollevia
{
    /// <summary>
    /// Recycles lights. Lights handed out are listed in ActiveLights until released; a released
    /// light is reset. When every light is in use, another one is made.
    /// </summary>
    public class LightPool<T> where T : Light, new()
    {
        List<T> freeLights = new List<T>();
        List<T> activeLights = new List<T>();

        public List<T> ActiveLights
        {
            get { return activeLights; }
        }

        public void Initialize(int size)
        {
            while (freeLights.Count + activeLights.Count < size)
            {
                freeLights.Add(new T());
            }
        }

        public T GetFreeLight()
        {
            T light;
            if (freeLights.Count > 0)
            {
                light = freeLights[freeLights.Count - 1];
                freeLights.RemoveAt(freeLights.Count - 1);
            }
            else
            {
                light = new T();
            }

            activeLights.Add(light);
            return light;
        }

        /// <summary>
        /// Releasing a light that is not active does nothing.
        /// </summary>
        public void ReleaseLight(T light)
        {
            if (activeLights.Remove(light))
            {
                light.Reset();
                freeLights.Add(light);
            }
        }

        /// <summary>
        /// Takes every active light back.
        /// </summary>
        public void Reset()
        {
            foreach (T light in activeLights)
            {
                light.Reset();
                freeLights.Add(light);
            }
            activeLights.Clear();
        }
    }
}
