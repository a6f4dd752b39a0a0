// Test helper: a fresh engine world, device folder and Firebase folder for each test.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Base of the tests: resets the engine and points the stand-ins at new temporary folders.</summary>
    public abstract class World : IDisposable
    {
        /// <summary>This test's own folder.</summary>
        protected readonly string Home = Directory.CreateTempSubdirectory("ardent-test-").FullName;

        protected World()
        {
            Engine.Reset();
            Debug.Output = null;
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Home, "device")).FullName;
            Firebase.FirebaseApp.DataFolder = Path.Combine(Home, "firebase");
            NewProcess();
        }

        /// <summary>Drops the sign-in the auth stand-in holds in memory, as a new process would (it reads the device's session file again).</summary>
        protected static void NewProcess()
        {
            typeof(Firebase.Auth.FirebaseAuth).GetField("s_default", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Starts a device of the example as `dotnet run --project example` does: the menu scene, or the creation kit's.</summary>
        protected void StartDevice(string _name = "device", bool _kit = false)
        {
            Example.Program.Configure(Home, _name);
            Debug.Output = null;
            Example.Program.Start(_kit ? Example.Program.KitMenu : Example.Program.Menu);
            Engine.RunFor(0.3f);
        }

        /// <summary>Carries out user actions one by one as typed into the example, letting each settle; returns the screen.</summary>
        protected static string Act(params string[] _lines)
        {
            foreach (string line in _lines)
            {
                Engine.Run(() => Assert.Equal("", Example.Program.Command(line)));
                Engine.RunFor(0.3f);
            }
            return Example.Program.Screen();
        }

        /// <summary>Runs frames until the condition holds; fails the test on a time-out.</summary>
        protected static void Until(Func<bool> _condition, float _seconds = 10f)
        {
            Assert.True(Engine.RunUntil(_condition, _seconds), "timed out");
        }

        public virtual void Dispose()
        {
            UnityEngine.Networking.NetworkTransport.Shutdown();
            Engine.Reset();
            NewProcess();
        }
    }
}
