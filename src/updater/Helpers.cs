using System.IO;

namespace Updater
{
    class Utils
    {
        /// <summary>
        /// Создает каталог если его еще нет
        /// </summary>
        /// <param name="path">Путь к каталогу</param>
        public static void CreateDirectory(string path)
        {
            // An existing directory is left alone, so callers need not check first.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
