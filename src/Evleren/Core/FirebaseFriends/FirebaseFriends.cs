/*
 * Wraps Firebase Auth, Realtime Database and Storage in static helpers. Most of them are Unity
 * coroutines that start one async Firebase call and attach a ContinueWith continuation, and the
 * caller's callbacks run inside that continuation. The TaskOutputHandler methods turn a finished
 * task into its result, or the task itself, or null, and log failures; callers branch on that
 * null. State is shared through static fields. InitialiseFirebaseAuth must run before anything
 * that uses auth, and InitialiseFirebaseDatabase before anything built on rootReference.
 * GetValueFromDatabase fills snapshot, which GetValuesFromSnapshot and GetKeysFromSnapshot then
 * read.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Threading.Tasks;
using System.Collections.Generic;
using Firebase;
using Firebase.Auth;
using Firebase.Unity.Editor;
using Firebase.Storage;
using Firebase.Database;
using Firebase.Functions;

namespace Evleren.Core.FirebaseFriends
{
    public static class FirebaseFriends
    {
        /// <summary>
        /// Null until InitialiseFirebaseAuth runs. SignOut checks for null, but the sign-in,
        /// creation and reset coroutines do not.
        /// </summary>
        public static FirebaseAuth auth;
        /// <summary>
        /// Cached signed-in user. AuthStateChanged and the sign-in and creation continuations write
        /// it. SendVerificationEmail, UpdateUserProfileUsername, RunTransactionUserError and
        /// SignOut read it without a null check.
        /// </summary>
        public static FirebaseUser user;
        /// <summary>
        /// Base that every string-array path is resolved against in ConvertArrayToReference; set by
        /// InitialiseFirebaseDatabase.
        /// </summary>
        public static DatabaseReference rootReference;
        /// <summary>
        /// Holds the last read made by GetValueFromDatabase, and is set to null when that read
        /// fails. The snapshot readers below depend on it.
        /// </summary>
        public static DataSnapshot snapshot;
        /// <summary>
        /// Holds a value from 0 to 100 while a monitored download runs. GetFileFromStoragePath sets
        /// it back to 0 when it finishes; GetFileFromStorageURL leaves the last value.
        /// </summary>
        public static float downloadPercentage; 


        public static void InitialiseFirebaseAuth()
        {
            Debug.Log("Setting up Firebase Auth");
            auth = FirebaseAuth.DefaultInstance;
            // The handler is subscribed first and then called once by hand, so user is synced with
            // whatever CurrentUser already is instead of waiting for the first event.
            auth.StateChanged += AuthStateChanged;
            AuthStateChanged(auth, null);
        }


        private static void AuthStateChanged(object _sender, System.EventArgs _eventArgs)
        {
            // Acts only when the cached reference differs from CurrentUser, so repeated events for
            // the same user object log nothing.
            if (auth.CurrentUser != user)
            {
                // Examples: user A with CurrentUser null gives false, which logs a sign-out of A
                // and clears user. User null with CurrentUser B gives true. User A with
                // CurrentUser B gives true, which logs only the sign-in of B.
                bool signedIn = user != auth.CurrentUser && auth.CurrentUser != null;
                if (!signedIn && user != null)
                {
                    Debug.Log("Signed out " + user.UserId);
                }
                user = auth.CurrentUser;
                if (signedIn)
                {
                    Debug.Log("Signed in (" + user.DisplayName + ") " + user.UserId);
                }
            }
        }


        public static void InitialiseFirebaseDatabase(string _databaseUrl)
        {
            // Sets the database URL used when running in the editor.
            FirebaseEditorExtensions.SetEditorDatabaseUrl(FirebaseApp.DefaultInstance, _databaseUrl);
            // Read after the editor URL is set, so the cached root points at the configured
            // database.
            rootReference = FirebaseDatabase.DefaultInstance.RootReference;
        }


        /// <summary>
        /// Returns the signed-in user, or null on any failure. Inside ContinueWith, IsCompleted is
        /// also true for faulted and canceled tasks, which is why those cases are tested first.
        /// </summary>
        static FirebaseUser TaskOutputHandlerFirebaseUser(Task<FirebaseUser> task)
        {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.Log("Firebase Async Method error: " + task.Exception);
                return null;
            }

            if (task.IsCompleted)
            {
                if (task.Result != null)
                {
                    return task.Result;
                }
                else
                {
                    Debug.Log("Task result is null");
                    return null;
                }
            }

            Debug.Log("Async method returned null");
            return null;
        }


        /// <summary>
        /// Same pattern for database reads, logged as errors. A null return is what
        /// GetValueFromDatabase and GetThenSetValueOfDatabase treat as a failed read.
        /// </summary>
        static DataSnapshot TaskOutputHandlerSnapshot(Task<DataSnapshot> task)
        {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.LogError("Firebase Async Method error: " + task.Exception);
                Debug.LogError("DataSnapshot returnded null, make sure your database reference is correct. Database reference may be missing or incorrect");
                return null;
            }

            if (task.IsCompleted)
            {
                if (task != null)
                {
                    if (task.Result != null)
                    {
                        Debug.Log("Task result is not null");
                        return task.Result;
                    }
                    else
                    {
                        Debug.Log("Task result is null");
                        return null;
                    }
                }
                else
                {
                    Debug.Log("Task is null");
                    return null;
                }
            }

            Debug.Log("Async method returned null");
            return null;
        }


        /// <summary>
        /// Returns the task itself on success and null otherwise, so callers only test for null. A
        /// fault whose first inner exception is a Storage object-not-found error calls the callback
        /// with true and returns null without the generic error log. Any other fault only logs. The
        /// callback never receives false.
        /// </summary>
        static Task TaskOutputHandlerGeneric(Task task, Action<bool> _fileNotFoundCallback = null)
        {
            if (task.IsCanceled)
            {
                Debug.Log("Firebase File Cancelled: " + task.Exception);
                return null;
            }

            if (task.IsFaulted)
            {
                // Check if the exception is due to a missing file
                StorageException storageException = task.Exception.InnerExceptions[0] as StorageException;
                if (storageException != null && storageException.ErrorCode == StorageException.ErrorObjectNotFound)
                {
                    if (_fileNotFoundCallback != null)
                    {
                        _fileNotFoundCallback.Invoke(true);
                    }
                    return null;
                }

                Debug.Log("Firebase File Download Error");
                return null;
            }

            if (task.IsCompleted)
            {
                if (task != null)
                {
                    return task;
                }
                else
                {
                    Debug.Log("Task result is null");
                    return null;
                }
            }

            Debug.Log("Async method returned null");
            return null;
        }


        /// <summary>
        /// Returns the upload's metadata, or null after logging when the task faulted or was
        /// canceled.
        /// </summary>
        static StorageMetadata TaskOutputHandlerStorageMetadata(Task<StorageMetadata> task)
        {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.Log("Firebase Async Method error: " + task.Exception);
                return null;
            }

            if (task.IsCompleted)
            {
                if (task != null)
                {
                    Debug.Log("Task result is not null");
                    return task.Result;
                }
                else
                {
                    Debug.Log("Task result is null");
                    return null;
                }
            }

            Debug.Log("Async method returned null");
            return null;
        }


        /// <summary>
        /// Has a side effect: an unverified user is signed out here before false is returned. A
        /// null user returns false and does not sign anyone out.
        /// </summary>
        static bool IsUserEmailVerified()
        {
            if (user != null)
            {
                if (!user.IsEmailVerified)
                {
                    Debug.Log("Email not Verified");
                    FirebaseFriends.auth.SignOut();
                    return false;
                }
                else
                {
                    Debug.Log("Email Verified");
                    return true;
                }
            }
            else
            {
                Debug.Log("User is null");
                return false;
            }
        }


        /// <summary>
        /// Callbacks run from the continuation. A failed sign-in still invokes _callbackFunction,
        /// exactly like a success, so the callback cannot tell the two apart from its arguments.
        /// </summary>
        public static IEnumerator SignInWithEmailAndPassword(string _email, string _password, bool _doEmailVerification, Action _callbackFunction, Action _onEmailNotVerified)
        {
            yield return auth.SignInWithEmailAndPasswordAsync(_email, _password).ContinueWith(task =>
            {
                if (TaskOutputHandlerFirebaseUser(task) != null)
                {
                    user = TaskOutputHandlerFirebaseUser(task);

                    // With verification on, an unverified account is already signed out by
                    // IsUserEmailVerified before _onEmailNotVerified runs.
                    if (_doEmailVerification)
                    {
                        if (IsUserEmailVerified())
                        {
                            _callbackFunction.Invoke();
                        }
                        else
                        {
                            _onEmailNotVerified.Invoke();
                        }
                    }
                    else
                    {
                        _callbackFunction.Invoke();
                    }
                }
                else
                {
                    Debug.Log("User not set. User is null");
                    _callbackFunction.Invoke();
                }
            });
        }


        /// <summary>
        /// On success the new account is signed out straight away, so the caller has to sign in
        /// separately. A failed creation also invokes _callbackFunction.
        /// </summary>
        public static IEnumerator CreateUserWithEmailAndPassword(string _email, string _password, bool _sendEmailVerification, Action _callbackFunction)
        {
            yield return auth.CreateUserWithEmailAndPasswordAsync(_email, _password).ContinueWith(task =>
            {
                if (TaskOutputHandlerFirebaseUser(task) != null)
                {
                    user = TaskOutputHandlerFirebaseUser(task);
                    Debug.Log("User Created");
                    if (_sendEmailVerification)
                    {
                        // Called before SignOut, while user still holds the new account that
                        // SendVerificationEmail reads.
                        SendVerificationEmail();
                    }
                    FirebaseFriends.SignOut();
                    _callbackFunction.Invoke();
                }
                else
                {
                    Debug.Log("Error Creating Account");
                    _callbackFunction.Invoke();
                }
            });
        }


        /// <summary>
        /// Not awaited by anyone. Its outcome only reaches the log through
        /// TaskOutputHandlerGeneric.
        /// </summary>
        static void SendVerificationEmail()
        {
            user.SendEmailVerificationAsync().ContinueWith(task =>
            {
                Debug.Log("Email Verification Sent");
                TaskOutputHandlerGeneric(task);
            });
        }


        /// <summary>
        /// Path segments are appended to the root, so {"users", "abc"} reads root/users/abc.
        /// Exactly one of the two callbacks runs.
        /// </summary>
        public static IEnumerator GetValueFromDatabase(string[] _children, Action _callbackFunction, Action _onFailCallback)
        {
            Firebase.Database.DatabaseReference targetReference = ConvertArrayToReference(_children, rootReference);

            yield return targetReference.GetValueAsync().ContinueWith(task =>
            {
                // Overwrites the shared snapshot on every call, setting it to null when the read
                // fails.
                snapshot = TaskOutputHandlerSnapshot(task);
                {
                    if (snapshot != null)
                    {
                        Debug.Log("_callbackFunction()");
                        _callbackFunction.Invoke();
                    }
                    else
                    {
                        Debug.Log("_onFailCallback()");
                        _onFailCallback.Invoke();
                    }
                }
            });
        }


        /// <summary>
        /// The callback runs only when the write succeeds. A failed write just logs.
        /// </summary>
        public static IEnumerator SetValueOfDatabase(string _value, string[] _children, Action _callbackFunction)
        {
            Firebase.Database.DatabaseReference targetReference = ConvertArrayToReference(_children, rootReference);

            Debug.Log(targetReference);

            yield return targetReference.SetValueAsync(_value).ContinueWith(task =>
            {
                if (TaskOutputHandlerGeneric(task) == null)
                {
                    Debug.Log("task null");
                }
                else
                {
                    TaskOutputHandlerGeneric(task);
                    _callbackFunction.Invoke();
                }
            });
        }


        /// <summary>
        /// Copies the node at one path to another path. Both references are built before any await.
        /// </summary>
        public static IEnumerator GetThenSetValueOfDatabase(string[] _childrenGet, string[] _childrenSet, Action _callbackFunction)
        {
            Firebase.Database.DatabaseReference targetGetReference = ConvertArrayToReference(_childrenGet, rootReference);
            Firebase.Database.DatabaseReference targetSetReference = ConvertArrayToReference(_childrenSet, rootReference);
            DataSnapshot _valueSnapshot = null;

            yield return targetGetReference.GetValueAsync().ContinueWith(task =>
            {
                _valueSnapshot = TaskOutputHandlerSnapshot(task);
            });

            // Wait for the value to be set
            yield return new WaitForEndOfFrame();

            // Nothing is copied when the get failed or has not answered yet.
            if (_valueSnapshot == null)
            {
                Debug.Log("Value not found");
                yield break;
            }

            // A snapshot's Value is its plain-object form, so a whole subtree is copied. The
            // callback fires only on a successful write.
            yield return targetSetReference.SetValueAsync(_valueSnapshot.Value).ContinueWith(task =>
            {
                if (TaskOutputHandlerGeneric(task) != null)
                {
                    _callbackFunction.Invoke();
                }
            });
            Debug.Log("Value Updated");
        }


        /// <summary>
        /// The JSON string is parsed by Firebase and replaces the node at the path. The callback
        /// runs only on success.
        /// </summary>
        public static IEnumerator SetValuesOfDatabaseFromJson(string _jsonData, string[] _children, Action _callbackFunction)
        {
            Firebase.Database.DatabaseReference targetReference = ConvertArrayToReference(_children, rootReference);

            yield return targetReference.SetRawJsonValueAsync(_jsonData).ContinueWith(task =>
            {
                if (TaskOutputHandlerGeneric(task) != null)
                {
                    _callbackFunction.Invoke();
                }
            });
        }


        /// <summary>
        /// Appends one Child per segment in order, so {"a", "b"} gives root/a/b. An empty array
        /// returns the root itself.
        /// </summary>
        static DatabaseReference ConvertArrayToReference(string[] _children, DatabaseReference rootReference)
        {
            DatabaseReference temp_reference = rootReference;

            for (int i = 0; i < _children.Length; i++)
            {
                temp_reference = temp_reference.Child(_children[i]);
            }

            return temp_reference;
        }


        /// <summary>
        /// Target is a full storage URL. In both branches the callback runs whatever the upload's
        /// outcome, and failures only appear in the log.
        /// </summary>
        public static IEnumerator UploadFileToStorageURL(string _targetURL, string _localTargetPath, bool _monitorProgress, Action _callbackFunction)
        {

            FirebaseStorage storage = FirebaseStorage.DefaultInstance;
            StorageReference targetStorageReference = storage.GetReferenceFromUrl(_targetURL);

            if (_monitorProgress)
            {
                // The logged percentage is BytesTransferred / TotalByteCount * 100, so 512 of 2048
                // bytes logs 25.
                yield return targetStorageReference.PutFileAsync(_localTargetPath, null,
                    new StorageProgress<UploadState>(state =>
                    {
                        // called periodically during the upload
                        Debug.Log(String.Format(
                           "Progress: {0}% of bytes transferred.",
                           ((float)state.BytesTransferred / (float)state.TotalByteCount) * 100d
                           ));
                    })

                    ).ContinueWith(task =>
                    {
                        TaskOutputHandlerGeneric(task);
                        _callbackFunction.Invoke();
                    });
            }
            else
            {
                yield return targetStorageReference.PutFileAsync(_localTargetPath).ContinueWith((taskPutFile) =>
                {
                    StorageMetadata metadata = TaskOutputHandlerStorageMetadata(taskPutFile);
                    // This is the string form of a reference rebuilt from the same URL, not a link
                    // fetched from Storage.
                    string download_url = storage.GetReferenceFromUrl(_targetURL).ToString();
                    Debug.Log("Finished uploading...");
                    Debug.Log("download url = " + download_url);
                    _callbackFunction.Invoke();
                });
            }
        }


        /// <summary>
        /// Same as UploadFileToStorageURL, but the target is a path under the storage root.
        /// </summary>
        public static IEnumerator UploadFileToStoragePath(string _targetStoragePath, string _localTargetPath, bool _monitorProgress, Action _callbackFunction)
        {

            FirebaseStorage storage = FirebaseStorage.DefaultInstance;
            StorageReference storageRootRef = storage.RootReference;
            StorageReference targetStorageReference = storageRootRef.Child(_targetStoragePath);

            if (_monitorProgress)
            {
                yield return targetStorageReference.PutFileAsync(_localTargetPath, null,
                    new StorageProgress<UploadState>(state =>
                    {
                        // called periodically during the upload
                        Debug.Log(String.Format(
                           "Progress: {0}% of bytes transferred.",
                           ((float)state.BytesTransferred / (float)state.TotalByteCount) * 100d
                           ));
                    })
                    ).ContinueWith(task =>
                    {
                        TaskOutputHandlerGeneric(task);
                        _callbackFunction.Invoke();
                    });
            }
            else
            {
                yield return targetStorageReference.PutFileAsync(_localTargetPath).ContinueWith((taskPutFile) =>
                {
                    StorageMetadata metadata = TaskOutputHandlerStorageMetadata(taskPutFile);
                    _callbackFunction.Invoke();
                });
            }
        }


        /// <summary>
        /// Downloads from a full storage URL to a local path. No not-found callback is passed here,
        /// so a missing file also ends in _errorCallback.
        /// </summary>
        public static IEnumerator GetFileFromStorageURL(string _targetURL, string _localTargetPath, bool _monitorProgress, Action _callbackFunction, Action _errorCallback)
        {
            FirebaseStorage storage = FirebaseStorage.DefaultInstance;
            StorageReference targetStorageReference = storage.GetReferenceFromUrl(_targetURL);

            // Both branches end here: the task output handler returns the task if all went well and null if not.
            Action<Task> onDownloaded = task =>
            {
                if (TaskOutputHandlerGeneric(task) == null)
                {
                    _errorCallback.Invoke();
                }
                else
                {
                    _callbackFunction.Invoke();
                }
            };

            if (_monitorProgress)
            {
                yield return targetStorageReference.GetFileAsync(_localTargetPath,
                new StorageProgress<DownloadState>(state =>
                {
                    // called periodically during the download
                    downloadPercentage = ((float)state.BytesTransferred / (float)state.TotalByteCount) * 100;
                    Debug.Log(String.Format(
                       "Progress: {0}% of bytes transferred.",
                        (downloadPercentage).ToString("F2")));  //2 decimal places
                })
                ).ContinueWith(onDownloaded);
            }
            else
            {
                yield return targetStorageReference.GetFileAsync(_localTargetPath).ContinueWith(onDownloaded);
            }
        }


        /// <summary>
        /// Downloads a file with Firebase, path is relative to the storage root.
        /// </summary>
        public static IEnumerator GetFileFromStoragePath(string _targetStoragePath, string _localTargetPath, bool _monitorProgress, Action _callbackFunction, Action _errorCallback, Action _downloadTaskBar, bool _showDebugLog = false, Action _fileNotFoundCallback = null)
        {
            FirebaseStorage storage = FirebaseStorage.DefaultInstance;
            // The path is resolved from the storage root by GetReference, not by Child on
            // RootReference.
            StorageReference targetStorageReference = storage.GetReference(_targetStoragePath);

            // Both branches end here.
            Action<Task> onDownloaded = task =>
            {
                // Written only inside the lambda passed to TaskOutputHandlerGeneric, which runs it
                // before returning, so the value is settled by the check below.
                bool fileNotFound = false;

                Task output = TaskOutputHandlerGeneric(task, (notFound) =>
                {
                    // Without a not-found callback a missing file counts as a failed download.
                    fileNotFound = notFound && _fileNotFoundCallback != null;
                    if (notFound && _fileNotFoundCallback != null)
                    {
                        _fileNotFoundCallback.Invoke(); 
                    }
                });

                // There are three outcomes. A failure, including not-found with no callback,
                // resets the percentage and calls _errorCallback. A success resets it and calls
                // _callbackFunction. Not-found with a callback calls neither and leaves the
                // percentage as it was.
                if (output == null && !fileNotFound)
                {
                    downloadPercentage = 0;
                    Debug.Log("Download Failed");
                    _errorCallback.Invoke();
                }
                else if (!fileNotFound)
                {
                    downloadPercentage = 0;
                    _callbackFunction.Invoke();
                }
            };

            if (_monitorProgress)
            {
                // Invoked before the download starts and only when monitoring, so it must be
                // non-null in that case; the other branch never touches it.
                _downloadTaskBar.Invoke();
                yield return targetStorageReference.GetFileAsync(_localTargetPath,
                new StorageProgress<DownloadState>(state =>
                {
                    // called periodically during the download
                    downloadPercentage = ((float)state.BytesTransferred / (float)state.TotalByteCount) * 100;
                    if (_showDebugLog)
                    {
                        Debug.Log(String.Format(
                        "Progress: {0}% of bytes transferred.",
                        (downloadPercentage).ToString("F2")));  //2 decimal places
                    }
                })
                ).ContinueWith(onDownloaded);
            }
            else
            {
                yield return targetStorageReference.GetFileAsync(_localTargetPath).ContinueWith(onDownloaded);
            }
        }


        /// <summary>
        /// Needs a signed-in cached user. The callback runs whether or not the update succeeded.
        /// </summary>
        public static IEnumerator UpdateUserProfileUsername(string _username, Action _callbackFunction)
        {
            UserProfile newUserProfile = new UserProfile
            {
                DisplayName = _username
            };
            yield return user.UpdateUserProfileAsync(newUserProfile).ContinueWith(task =>
            {
                TaskOutputHandlerGeneric(task);
                _callbackFunction.Invoke();
            });
        }


        /// <summary>
        /// Returns quietly if auth was never initialised.
        /// </summary>
        public static void SignOut()
        {
            if (auth == null)
            {
                return;
            }
            if (auth.CurrentUser != null)
            {
                // UserId is read from the cached user before signing out, because AuthStateChanged
                // clears user once the sign-out is reported.
                var _userid = FirebaseFriends.user.UserId;
                FirebaseAuth.DefaultInstance.SignOut();
                Debug.LogFormat("User id:{0} has signed out.", _userid);
            }
            else
            {
                Debug.Log("No user to sign out");
            }
        }


        /// <summary>
        /// Walks a snapshot the same way ConvertArrayToReference walks a reference. An empty array
        /// returns the input snapshot.
        /// </summary>
        public static DataSnapshot ConvertArrayToSnapshotPath(string[] _children, DataSnapshot _tempSnapshot)
        {
            DataSnapshot temp_snapshot = _tempSnapshot;
            for (int i = 0; i < _children.Length; i++)
            {
                temp_snapshot = temp_snapshot.Child(_children[i]);
            }
            return temp_snapshot;
        }


        //given a starting array path, will return all the values for that folder hierarchy
        public static List<string> GetValuesFromSnapshot(string[] _children)
        {
            // Needs snapshot to have been filled by a successful GetValueFromDatabase. Each
            // child's Value is turned into text with ToString, so a child that is itself a node
            // gives the ToString of its object form, not its contents.
            var returnList = new List<string>();
            DataSnapshot temp_snapshot;
            if (_children.Length == 0)
            {
                temp_snapshot = snapshot;
            }
            else
            {
                temp_snapshot = ConvertArrayToSnapshotPath(_children, snapshot);
            }
            if (temp_snapshot.HasChildren)
            {
                foreach (DataSnapshot keyValue in temp_snapshot.Children)
                {
                    Debug.Log(keyValue.Value.ToString());
                    returnList.Add(keyValue.Value.ToString());
                }
                return returnList;
            }
            else
            {
                Debug.Log("No children found");
                return returnList;
            }
        }


        //given a starting array path, will return all the keys for that folder hierarchy
        public static List<string> GetKeysFromSnapshot(string[] _children)
        {
            // Returns the direct child keys at the path, in the order the snapshot lists them. It
            // returns an empty list when there are none.
            var returnList = new List<string>();
            DataSnapshot temp_snapshot;
            if (_children.Length == 0)
            {
                temp_snapshot = snapshot;
            }
            else
            {
                temp_snapshot = ConvertArrayToSnapshotPath(_children, snapshot);
            }
            if (temp_snapshot.HasChildren)
            {
                foreach (DataSnapshot keyValue in temp_snapshot.Children)
                {
                    returnList.Add(keyValue.Key.ToString());
                }
                return returnList;
            }
            else
            {
                Debug.Log("No children found");
                return returnList;
            }
        }


        /// <summary>
        /// Deletes a file with Firebase, path is relative to the storage root.
        /// </summary>
        public static IEnumerator DeleteFileFromStoragePath(string _targetStoragePath, Action _callbackFunction)
        {

            // The callback runs whatever the result, so a failed delete is only visible in the
            // log.
            FirebaseStorage storage = FirebaseStorage.DefaultInstance;
            StorageReference storageRootRef = storage.RootReference;
            StorageReference targetStorageReference = storageRootRef.Child(_targetStoragePath);

            yield return targetStorageReference.DeleteAsync().ContinueWith(task =>
            {
                TaskOutputHandlerGeneric(task);
                _callbackFunction.Invoke();
            });
        }


        /// <summary>
        /// Deletes a value in the database, path is relative to the database root.
        /// </summary>
        public static IEnumerator DeleteValueFromDatabse(string[] _children, Action _callbackFunction)
        {
            // An empty array resolves to the root, so the whole database under it would be
            // removed. The callback fires only on success.
            Firebase.Database.DatabaseReference targetReference = ConvertArrayToReference(_children, rootReference);
            yield return targetReference.RemoveValueAsync().ContinueWith(task =>
            {
                if (TaskOutputHandlerGeneric(task) != null)
                {
                    _callbackFunction.Invoke();
                }
            });
            
        }


        public static DatabaseReference CreateDatabaseReference(string _child)
        {
            // Resolves a slash-separated path from the default database root, independently of
            // rootReference.
            return Firebase.Database.FirebaseDatabase.DefaultInstance.GetReference(_child);
        }


        //writes the error to the feedback entry of the current user
        public static void RunTransactionUserError(string _error)
        {
            // Builds the path feedback/<UserId>, so a user must be signed in.
            var feedbackReference = CreateDatabaseReference("feedback" + "/" + user.UserId);

            // The handler ignores the stored value and always replaces it with _error, returning
            // Success so the transaction commits. Nothing observes the returned task.
            feedbackReference.RunTransaction(mutableData =>
            {
                mutableData.Value = _error;
                Debug.Log("Added feeedback");
                return TransactionResult.Success(mutableData);
            });
        }


        /// <summary>
        /// Same unconditional overwrite at any path. Unlike SetValueAsync, this goes through a
        /// transaction.
        /// </summary>
        public static void RunTransaction(string[] _children, object value)
        {
            Firebase.Database.DatabaseReference targetReference = ConvertArrayToReference(_children, rootReference);

            targetReference.RunTransaction(mutableData =>
            {
                mutableData.Value = value;
                Debug.Log(mutableData);
                return TransactionResult.Success(mutableData);
            });
        }


        /// <summary>
        /// A canceled or faulted task calls _onFail and returns early. Any other completion calls
        /// _onSuccess.
        /// </summary>
        public static IEnumerator SendPasswordReset(string _email, Action _onSuccess, Action _onFail)
        {
            yield return auth.SendPasswordResetEmailAsync(_email).ContinueWith(task =>
            {
                if (task.IsCanceled)
                {
                    Debug.LogError("SendPasswordResetEmailAsync was canceled.");
                    _onFail.Invoke();
                    return;
                }
                if (task.IsFaulted)
                {
                    Debug.LogError("SendPasswordResetEmailAsync encountered an error: " + task.Exception);
                    _onFail.Invoke();
                    return;
                }
                _onSuccess.Invoke();
                Debug.Log("Password reset email sent successfully.");
            });
        }
    }
}
