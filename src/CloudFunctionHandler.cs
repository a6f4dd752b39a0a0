/*
 * Calls the Firebase callable function deleteSessionData. InitCloudFunctions must run first to
 * cache the default instance. DeleteSessionData then sends the text and returns the reply as a
 * string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Functions;
using UnityEngine;

public static class CloudFunctionHandler	
{
	static FirebaseFunctions functions;

	public static void InitCloudFunctions()
	{
		functions = FirebaseFunctions.DefaultInstance;
	}

	public static Task<string> DeleteSessionData(string _text)
	{
		var args = new Dictionary<string, object>();
		args["text"] = _text;
		var function = functions.GetHttpsCallable("deleteSessionData");
		// Reading task.Result on a failed call rethrows inside the continuation, so the returned
		// task faults.
		return function.CallAsync(args).ContinueWith((task) =>
		{
			Debug.Log(task.Result.Data.ToString());
            return (string)task.Result.Data;
        });
	}
}
