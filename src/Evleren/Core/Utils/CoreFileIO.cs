/*
 * Static helpers that move images, text and binary data between memory and the device file system,
 * plus a coroutine that fetches a URL and passes the result to a callback. Save methods choose an
 * encoding from the file name, call CheckFileDirectory to make sure the target folder exists, and
 * then write. Load methods refuse any path containing "://" and read straight from disk.
 * CheckFileDirectory and CheckFileExists are the shared checks that most other methods run first.
 * The directory listings use FileLastEdited to order their results.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Text;
using System.IO;
using System;

namespace Evleren.Core.Utils
{
    public static class CoreFileIO
    {
        /// <summary>
        /// Coroutine that must be started with StartCoroutine or yielded from another coroutine.
        /// Yielding the WWW suspends until the request finishes. The callback then runs before
        /// Dispose, so it must read text or bytes at once and must not keep the WWW object.
        /// </summary>
        public static IEnumerator LoadDataFromURL(string _URL, Action<WWW> _callBack)
        {
            WWW data = new WWW(_URL);

            yield return data;

            _callBack(data);

            data.Dispose();
            data = null;
        }



        #region SAVING / LOADING DATA
        /// <summary>
        /// Writes a texture to a specified location
        /// </summary>
        /// <param name="_image"></param>
        /// <param name="_filePath"></param>
        /// <param name="_imageName"></param>
        public static void SaveImage(Texture2D _image, string _filePath, string _imageName, int _jpgQuality = 100)
        {
            byte[] _byte = new byte[0];

            // The name's ending chooses the encoder. Names ending "jpg" or ".jpeg" are encoded as
            // JPG with quality clamped to 1–100 (150 becomes 100, 0 becomes 1). Every other name,
            // ".png" included, is encoded as PNG.
            if (_imageName.EndsWith("jpg") || _imageName.EndsWith(".jpeg"))
            {
                _byte = _image.EncodeToJPG(Mathf.Clamp(_jpgQuality, 1, 100));
            }
            else if (_imageName.EndsWith(".png"))
            {
                _byte = _image.EncodeToPNG();
            }
            else
            {
                _byte = _image.EncodeToPNG();
            }

            // _filePath and _imageName are joined by plain concatenation, so _filePath needs a
            // trailing separator. With one, GetDirectoryName("dir/") returns "dir", and that
            // folder is created if missing.
            CheckFileDirectory(_filePath, true);

            try
            {
                File.WriteAllBytes(_filePath + _imageName, _byte);
            }
            catch (Exception e)
            {
                Debug.Log("Exception Log" + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Writes a texture to a specified location
        /// </summary>
        /// <param name="_image"></param>
        /// <param name="_filePath"></param>
        public static void SaveImage(Texture2D _image, string _filePath, int _jpgQuality = 100)
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }

            byte[] _byte = new byte[0];

            // Same extension rule as the other overload, applied to the full path: "a.jpeg" gives
            // JPG and "a.bmp" falls through to PNG.
            if (_filePath.EndsWith("jpg") || _filePath.EndsWith(".jpeg"))
            {
                _byte = _image.EncodeToJPG(Mathf.Clamp(_jpgQuality, 1, 100));
            }
            else if (_filePath.EndsWith(".png"))
            {
                _byte = _image.EncodeToPNG();
            }
            else
            {
                _byte = _image.EncodeToPNG();
            }

            // GetDirectoryName strips the file name, so ".../captures/a.png" makes sure
            // ".../captures" exists.
            CheckFileDirectory(_filePath, true);
            try
            {
                File.WriteAllBytes(_filePath, _byte);
            }
            catch (Exception e)
            {
                Debug.Log("Exception Log" + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Loads an image from a specified directory
        /// For use with captures - it assumes the width and height of the capture
        /// _checkExists checks if the file exists before attempting to load it, it will return null if not
        /// </summary>
        /// <param name="_filePath"></param>
        /// <returns></returns>
        public static Texture2D LoadImage(string _filePath, int _width, int _height, bool _checkExists)
        {
            // Paths with a URL scheme return null here; those sources have to go through
            // LoadDataFromURL.
            if (_filePath.Contains("://"))
            {
                Debug.LogError("Cannot download compressed files using this function. Instead use LoadDataFromURL");
                return null;
            }

            // Without _checkExists, a missing file makes File.ReadAllBytes throw instead of
            // returning null.
            if (_checkExists)
            {
                if (!CheckFileExists(_filePath))
                {
                    Debug.LogErrorFormat("Given file doesn't exist. Filepath: {0}", _filePath);
                    return null;
                }
            }

            byte[] _byteData = File.ReadAllBytes(_filePath);

            // Texture2D.LoadImage resizes the texture to the decoded image, so _width and _height
            // only set the starting size.
            Texture2D _texture = new Texture2D(_width, _height);

            try
            {
                _texture.LoadImage(_byteData);
            }
            catch (Exception e)
            {
                throw e;
            }

            return _texture;
        }

        /// <summary>
        /// Loads a texture from a specified directory, with an assumption of a 2x2 texture.
        /// _checkExists checks if the file exists before attempting to load it, it will return null if not
        /// </summary>
        /// <param name="_filePath"></param>
        /// <returns></returns>
        public static Texture2D LoadImage(string _filePath, bool _checkExists)
        {
            if (_filePath.Contains("://"))
            {
                Debug.LogError("Cannot download compressed files using this function. Instead use LoadDataFromURL");
                return null;
            }

            if (_checkExists)
            {
                if (!CheckFileExists(_filePath))
                {
                    Debug.LogErrorFormat("Given file doesn't exist. Filepath: {0}", _filePath);
                    return null;
                }
            }

            byte[] _byteData = File.ReadAllBytes(_filePath);

            // 2x2 is only a starting size, because LoadImage below replaces it with the decoded
            // image's dimensions.
            Texture2D _texture = new Texture2D(2, 2);

            try
            {
                _texture.LoadImage(_byteData);
            }
            catch (Exception e)
            {
                throw e;
            }

            return _texture;
        }

        /// <summary>
        /// Writes a text file to a specified directory
        /// </summary>
        /// <param name="_filePath"></param>
        /// <param name="_fileName"></param>
        /// <param name="_sb"></param>
        public static void SaveTextFile(string _filePath, string _fileName, StringBuilder _sb)
        {
            // With _makePath true, CheckFileDirectory either returns true or throws, so the write
            // always runs. _fileName is appended by concatenation, so _filePath needs a trailing
            // separator.
            if (CheckFileDirectory(_filePath, true))
            {
                try
                {
                    File.WriteAllText(_filePath + _fileName, _sb.ToString());
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Copies a file from one directory to another
        /// </summary>
        /// <param name="_sourceFilePath"></param>
        /// <param name="_destFilePath"></param>
        /// <returns></returns>
        public static bool CopyFile(string _sourceFilePath, string _destFilePath)
        {
            // Returns false only when the source's folder is missing. Other failures surface as
            // exceptions, for example an existing destination, because File.Copy is called without
            // its overwrite flag.
            if (CheckFileDirectory(_sourceFilePath, false))
            {
                try
                {
                    File.Copy(_sourceFilePath, _destFilePath);
                }
                catch (Exception e)
                {
                    throw e;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Loads a specified text file
        /// </summary>
        /// <param name="_filePath"></param>
        /// <returns></returns>
        public static string LoadTextFile(string _filePath)
        {
            // There is no existence check here, so a missing file surfaces as an exception from
            // ReadAllText.
            if (_filePath.Contains("://"))
            {
                Debug.LogError("Cannot download compressed files using this function. Instead use LoadDataFromURL");
                return null;
            }

            try
            {
                return File.ReadAllText(_filePath);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Splits a CSV string from a google sheet into an Array of individual rows. It then adds the items within a csv row split as their own string. 
        /// I.e. the result of which is a 2D jagged array, with each row containing an array of indiviudal strings
        /// </summary>
        /// <param name="_CSVString"></param>
        /// <param name="_removeEmpties">Removes the empty lines before the rows are split</param>
        /// <returns></returns>
        public static string[][] SplitCSVString(string _CSVString, bool _removeEmpties)
        {

            // Splitting on '\r' and '\n' separately turns a "\r\n" ending into an empty entry.
            // With _removeEmpties, those entries and blank lines are dropped; otherwise each stays
            // as a row holding one empty string.
            string[] lines = _CSVString.Split(new char[] { '\r', '\n' }, _removeEmpties ? System.StringSplitOptions.RemoveEmptyEntries : System.StringSplitOptions.None);

            var final = new string[lines.Length][];

            for (int i = 0; i < lines.Length; i++)
            {
                // Splits on commas followed by an even number of quotes up to the end of the line,
                // that is, commas outside quoted cells. For a,"b,c",d the result is [a], ["b,c"],
                // [d]: quotes stay in the values, and rows may differ in length.
                var values = System.Text.RegularExpressions.Regex.Split(lines[i], ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

                final[i] = values;
            }
            return final;
        }

        /// <summary>
        /// Writes a serialized piece of data to a file at the given location
        /// </summary>
        /// <param name="_filePath"></param>
        /// <param name="_fileName"></param>
        /// <param name="_dataAsByteAray"></param>
        public static void SaveBinaryFile(string _filePath, string _fileName, byte[] _dataAsByteAray)
        {
            // Creates the folder of the combined path, which is _filePath itself when _fileName
            // has no folder part. Adding ".bin" afterwards does not change the folder.
            CheckFileDirectory(Path.Combine(_filePath, _fileName), true);

            if (!_fileName.EndsWith(".bin"))
            {
                // "save" and "save.bin" address the same file; ReadBinaryFile applies the same
                // suffix rule.
                _fileName = _fileName + ".bin";
            }

            try
            {
                int length = _dataAsByteAray.Length;
                string _combinedFilePath = Path.Combine(_filePath, _fileName);
                Debug.LogFormat("Trying to save session data at: {0}", _combinedFilePath);
                // FileMode.Create truncates an existing file, so each save fully replaces the
                // previous data.
                using (FileStream fs = new FileStream(_combinedFilePath, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(_dataAsByteAray, 0, length);
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns a buffer size amount of bytes from a given filepath.
        /// </summary>
        /// <param name="_filePath"></param>
        /// <param name="_bufferSize"></param>
        /// <returns></returns>
        public static byte[] ReadBinaryFile(string _filePath, string _fileName, int _bufferSize)
        {
            // GetDirectoryName is applied to _filePath itself. This checks _filePath's parent
            // unless _filePath ends with a separator. A missing folder logs an error and returns
            // null.
            if (!CheckFileDirectory(_filePath, false))
            {
                Debug.LogError("Not a valid Directory. Exiting.");
                return null;
            }

            if (!_fileName.EndsWith(".bin"))
            {
                _fileName = _fileName + ".bin";
            }

            string _combinedFilePath = Path.Combine(_filePath, _fileName);
            Debug.LogWarning(_combinedFilePath);
            try
            {
                // The result is always _bufferSize bytes long whatever the file's length; a larger
                // file is read only up to _bufferSize bytes.
                byte[] _data = new byte[_bufferSize];

                using (FileStream fs = new FileStream(_combinedFilePath, FileMode.Open, FileAccess.Read))
                {
                    fs.Read(_data, 0, _bufferSize);
                    fs.Close();
                }

                return _data;
            }
            catch (Exception e)
            {
                Debug.LogErrorFormat("Couldn't load binary file. Path: {0}. Filename: {1}", _filePath, _fileName);
                throw e;
            }
        }
        #endregion

        #region I/O UTILITY FUNCTIONS
        /// <summary>
        /// Checks if the directory of a given filepath exists. If it cannot be found and <paramref name="_makePath"/> is true,
        /// then it will create it.
        /// </summary>
        /// <param name="_filePath">The filepath to save the data, i.e. Application.persistentDataPath</param>
        /// <returns>True if directory can be found. If it can't be found then will return false or true depending on whether <paramref name="_makePath"/> is true.</returns>
        public static bool CheckFileDirectory(string _filePath, bool _makePath)
        {
            // GetDirectoryName drops the last segment: "/data/logs/a.txt" and "/data/logs/" both
            // give "/data/logs". CreateDirectory below also builds any missing parent folders.
            string _directory = Path.GetDirectoryName(_filePath);
            DirectoryInfo _dirInfo = new DirectoryInfo(_directory);
            if (_dirInfo.Exists)
            {
                return true;
            }
            else
            {
                if (_makePath)
                {
                    Directory.CreateDirectory(_directory);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks if a file exists in a given directory. If the directory cannot be found then it will log an error and return false.
        /// </summary>
        /// <param name="_filePath"></param>
        /// <returns></returns>
        public static bool CheckFileExists(string _filePath)
        {
            // A missing folder and a missing file both return false, but only a missing folder
            // logs an error.
            if (!CheckFileDirectory(_filePath, false))
            {
                Debug.LogErrorFormat("Given Directory doesn't exist. Attempted filepath: {0}", _filePath);
                return false;
            }
            FileInfo _fileInfo = new FileInfo(_filePath);
            return _fileInfo.Exists;

        }

        /// <summary>
        /// Deletes a file in a given directory. Checks if the given directory exists first.
        /// </summary>
        /// <param name="_filePath"></param>
        public static void DeleteFile(string _filePath)
        {
            // Deleting a file that doesn't exist does nothing, though a missing folder is still
            // logged by CheckFileExists.
            if (!CheckFileExists(_filePath))
            {
                return;
            }

            File.Delete(_filePath);
        }

        /// <summary>
        /// Returns the last write time of the given file in the file system, in local time
        /// </summary>
        /// <param name="_filePath"></param>
        /// <returns></returns>
        public static DateTime FileLastEdited(string _filePath)
        {
            if (!CheckFileExists(_filePath))
            {
                Debug.LogError("Given File doesn't exist.");
                // A missing file yields default(DateTime), DateTime.MinValue, so it sorts as the
                // oldest entry in the listings below.
                return new DateTime();
            }

            return File.GetLastWriteTime(_filePath);
        }

        /// <summary>
        /// GetFileNameWithoutExtension also drops the folders: "a/b/photo.png" gives "photo".
        /// </summary>
        public static string RemoveFileExtension(string _filePath)
        {
            return Path.GetFileNameWithoutExtension(_filePath);
        }

        /// <summary>
        /// Given a directory, returns each file name within the given _filePath
        /// </summary>
        /// <param name="_filePath"></param>
        /// <param name="_makePath"></param>
        /// <returns></returns>
        public static List<string> GetFilesFromDirectory(string _filePath, bool _makePath, bool _sortByDate)
        {
            // With a trailing separator and _makePath true, this creates the listed folder. If the
            // folder is missing and _makePath is false, Directory.GetFiles throws
            // DirectoryNotFoundException.
            CheckFileDirectory(_filePath, _makePath);

            string[] _allFiles = Directory.GetFiles(_filePath);
            List<string> _allFilesList = new List<string>(_allFiles);
            if (_sortByDate)
            {
                _allFilesList.Sort(delegate (string file1, string file2)
                {
                    // Comparing file2 against file1 sorts newest first. The sort runs on full
                    // paths because FileLastEdited needs them; the loop below cuts entries to bare
                    // names only afterwards.
                    return FileLastEdited(file2).CompareTo(FileLastEdited(file1));
                }
                );
            }

            for (int i = 0; i < _allFilesList.Count; i++)
            {
                _allFilesList[i] = Path.GetFileName(_allFilesList[i]);
            }
            return _allFilesList;
        }

        public static List<string> GetFilesFromDirectoryFull(string _filePath, bool _makePath, bool _sortByDate)
        {
            CheckFileDirectory(_filePath, _makePath);

            string[] _allFiles = Directory.GetFiles(_filePath);
            List<string> _allFilesList = new List<string>(_allFiles);
            if (_sortByDate)
            {
                _allFilesList.Sort(delegate (string file1, string file2)
                {
                    // Unlike GetFilesFromDirectory, this order is oldest first and the entries
                    // stay full paths.
                    return FileLastEdited(file1).CompareTo(FileLastEdited(file2));
                }
                );
            }
            return _allFilesList;
        }
        #endregion
    }
}
