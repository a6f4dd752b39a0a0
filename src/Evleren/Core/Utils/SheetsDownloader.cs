/*
 * Downloads shared online spreadsheets as CSV and flattens every cell into a list of strings. Each
 * DocData holds a pasted sheet link, and ParseLink or ParseLinks cut a document ID and a tab ID
 * out of it. GetSheetData builds the CSV export URL from those IDs and downloads it through
 * CoreFileIO.LoadDataFromURL. It then joins multi-line quoted cells, splits rows and cells with
 * SplitCSVString, and appends the cells row by row to the caller's list. Both GetSheetData
 * overloads are coroutines and must be started with StartCoroutine.
 */
using Evleren.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Evleren.Core.Utils
{
    [System.Serializable]
    public class DocData
    {
        public string sheetName;
        public string link;

        [HideInInspector]
        public string docID;
        [HideInInspector]
        public string tabID;
    }
    public class SheetsDownloader : MonoBehaviour
    {
        public List<DocData> sheetList = new List<DocData>();

        public SheetsDownloader()
        {
        }

        void ParseLinks()
        {
            // A link that is not a sheet leaves only its own entry unparsed.
            foreach (DocData doc in sheetList)
            {
                ParseLink(doc);
            }
        }

        public void ParseLink(DocData _docToParse)
        {
            string[] _splitUrl = _docToParse.link.Split('/');

            if (!_splitUrl.Contains("spreadsheets"))
            {
                Debug.LogErrorFormat("Given link is not a google spreadsheet. Exiting function. Sheet name: {0}", _docToParse.sheetName);
                return;
            }

            int count = _splitUrl.Length - 1;
            // The second-to-last segment is the document ID, and the number after "gid=" in
            // the last segment is the tab. ".../spreadsheets/d/ABC/edit#gid=42" gives docID
            // "ABC" and tabID "42". A last segment without "gid=" gives no tab (the first one).
            _docToParse.docID = _splitUrl[count - 1];
            _docToParse.tabID = Regex.Match(_splitUrl[count], @"gid=(\d+)").Groups[1].Value;
        }


        public IEnumerator GetSheetData(List<string> _dataOutput)
        {
            ParseLinks();

            foreach (DocData doc in sheetList)
            {
                string url = "https://docs.google.com/spreadsheets/d/" + doc.docID + "/export?format=csv";

                if (!string.IsNullOrEmpty(doc.tabID))
                {
                    url += "&gid=" + doc.tabID;
                }

                string[][] data = new string[0][];

                yield return CoreFileIO.LoadDataFromURL(url, delegate (WWW callback)
                {
                    // A sheet without public access comes back as an HTML page instead of CSV;
                    // that case is logged and adds no cells.
                    if (callback.text.Contains("<!DOCTYPE html>"))
                    {
                        Debug.LogErrorFormat("Attempted sheet has failed to download, isntead returning the contents of the HTML page. Change the permissions on the sheet. Attempted URL: {0}", url);
                        return;
                    }

                    // Removes runs of '\n' that have an odd number of quotes after them, meaning
                    // they sit inside a quoted cell. A cell "x\ny" becomes "xy" and stays on one
                    // CSV row.
                    string csvText = Regex.Replace(callback.text, @"(?!(([^""]*""){2})*[^""]*$)\n+", string.Empty);

                    data = CoreFileIO.SplitCSVString(csvText, true);

                    for (int i = 0; i < data.Length; i++)
                    {
                        for (int j = 0; j < data[i].Length; j++)
                        {
                            // This overload lowercases every cell before adding it; the
                            // single-document overload keeps the original case.
                            data[i][j] = data[i][j].ToLower();
                            _dataOutput.Add(data[i][j]);
                        }
                    }
                }
                );
            }
        }

        public IEnumerator GetSheetData(List<string> _dataOutput, DocData _document, Action _callBack)
        {
            ParseLink(_document);

            string url = "https://docs.google.com/spreadsheets/d/" + _document.docID + "/export?format=csv";

            if (!string.IsNullOrEmpty(_document.tabID))
            {
                url += "&gid=" + _document.tabID;
            }

            string[][] data = new string[0][];

            yield return CoreFileIO.LoadDataFromURL(url, delegate (WWW callback)
            {
                if (callback.text.Contains("<!DOCTYPE html>"))
                {
                    Debug.LogErrorFormat("Attempted sheet has failed to download, isntead returning the contents of the HTML page. Change the permissions on the sheet. Attempted URL: {0}", url);
                    return;
                }

                string csvText = Regex.Replace(callback.text, @"(?!(([^""]*""){2})*[^""]*$)\n+", string.Empty);

                data = CoreFileIO.SplitCSVString(csvText, true);

                for (int i = 0; i < data.Length; i++)
                {
                    for (int j = 0; j < data[i].Length; j++)
                    {
                        _dataOutput.Add(data[i][j]);
                    }
                }
            }
            );

            // Runs once the download finishes, including when the HTML check rejected the
            // response.
            _callBack();
        }
    }
}
