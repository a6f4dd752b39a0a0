/*
 * Round-trips the serialized data types through their byte form. Each test builds a value, writes
 * it with ToByteArray, reads it into a fresh instance with InitilizeFromByteArray and compares the
 * fields. Tags are also checked for value equality. Sessions are also checked for the bundle and
 * dataset lists derived from their stages. ByteWrap is checked for the exact number of bytes each
 * write takes, and for writing nothing when an array does not fit.
 */
using System.Collections.Generic;
using Evleren.Ardent.Data;
using Evleren.Core.Networking;
using Evleren.Core.Utils;
using Xunit;

namespace Tests
{
    /// <summary>The byte formats that travel between GM and players and into saved sessions.</summary>
    public class DataFormatTests
    {
        [Fact]
        public void TagsEqualByValueAndTypeAndSurviveBytes()
        {
            // Equality covers both constructor values, so a tag with the same name but a different
            // second value counts as different.
            Tag tag = new Tag("Goblin", "Enemy");
            Tag back = new Tag();
            back.InitilizeFromByteArray(tag.ToByteArray());

            Assert.Equal(tag, back);
            // The == operator is checked apart from Equals, since in C# an overloaded operator and
            // Equals can disagree.
            Assert.True(tag == back);
            Assert.NotEqual(new Tag("Goblin", "Ally"), tag);
            // List.Contains goes through Equals, so a separately constructed tag with equal values
            // is found.
            Assert.Contains(back, new List<Tag> { new Tag("Goblin", "Enemy") });
        }

        [Fact]
        public void ChosenStageDataCarriesEveryFieldWithTheMarker()
        {
            // stateInfo is left null to show that a null string reads back as null, not as an
            // empty string.
            ChosenStageData state = new ChosenStageData
            {
                stateName = "Far", stateInfo = null, markerId = "forest_target", myState = VisState.e_Reveal,
                chosenIndex = 2, stateRotation = 45.5f
            };
            // The list fields are filled after construction, so a new instance already holds
            // non-null collections for them.
            state.interactableIndexes.AddRange(new[] { 0, 3 });
            state.tags.Add(new Tag("Night", "Time"));

            ChosenStageData back = new ChosenStageData();
            back.InitilizeFromByteArray(state.ToByteArray());

            Assert.Equal("Far", back.stateName);
            Assert.Null(back.stateInfo);
            Assert.Equal("forest_target", back.markerId);
            Assert.Equal(VisState.e_Reveal, back.myState);
            Assert.Equal(2, back.chosenIndex);
            Assert.Equal(45.5f, back.stateRotation);
            Assert.Equal(new[] { 0, 3 }, back.interactableIndexes);
            // Assert.Single both checks that exactly one tag came back and returns it for the
            // comparison.
            Assert.Equal(new Tag("Night", "Time"), Assert.Single(back.tags));
        }

        [Fact]
        public void MessagesAndPartiesReadBackWhatWasWritten()
        {
            ArdentMessage message = new ArdentMessage { Message = "The bridge collapses." };
            ArdentMessage readMessage = new ArdentMessage();
            readMessage.InitilizeFromByteArray(message.ToByteArray());
            Assert.Equal("The bridge collapses.", readMessage.Message);

            ArdentPartyDataMessage party = new ArdentPartyDataMessage();
            // A null iconName on the first character checks that null survives inside list entries
            // as well as in top-level fields.
            party.playerCharacters.Add(new PlayerCharacter { characterName = "Ayla", iconName = null, assetBundleName = "characters", prefabName = "ranger" });
            party.playerCharacters.Add(new PlayerCharacter { characterName = "Bram", assetBundleName = "characters", prefabName = "knight" });
            ArdentPartyDataMessage readParty = new ArdentPartyDataMessage();
            readParty.InitilizeFromByteArray(party.ToByteArray());

            // Order is kept: entries 0 and 1 read back as the characters in the order they were
            // added.
            Assert.Equal(2, readParty.playerCharacters.Count);
            Assert.Equal("Ayla", readParty.playerCharacters[0].characterName);
            Assert.Null(readParty.playerCharacters[0].iconName);
            Assert.Equal("knight", readParty.playerCharacters[1].prefabName);
        }

        [Fact]
        public void SessionsKeepTheirStagesByMarker()
        {
            Session session = new Session { sessionName = "Night Raid", sessionDescription = "Goblins at the gate" };
            Session.StageTransform stage = new Session.StageTransform { name = "Forest", prefabUsed = "forest", assetBundleUsed = "stages", imageTargetName = "forest_target", datasetName = "markers" };
            stage.approachData.Add(new ChosenStageData { stateName = "Far", myState = VisState.e_Approach });
            stage.tags.Add(new Tag("Night", "Time"));
            // Stages are keyed by marker name, and GetStageTransform after reading looks them up
            // by that same key.
            session.CreateStage("forest_target", stage);
            // A second stage from the same bundle on another dataset needs that dataset too.
            session.CreateStage("cave_target", new Session.StageTransform { name = "Cave", prefabUsed = "cave", assetBundleUsed = "stages", imageTargetName = "cave_target", datasetName = "more" });

            Session back = new Session();
            back.InitilizeFromByteArray(session.ToByteArray());

            Assert.Equal("Night Raid", back.sessionName);
            Session.StageTransform readStage = back.GetStageTransform("forest_target");
            Assert.Equal("Forest", readStage.name);
            Assert.Equal("Far", Assert.Single(readStage.approachData).stateName);
            // Both stages use the stages bundle, which appears once, followed by each dataset
            // name. The dataset list holds just the two datasets.
            Assert.Equal(new List<string> { "stages", "markers", "more" }, back.GetStageAssetBundles());
            Assert.Equal(new List<string> { "markers", "more" }, back.GetDataSetsRequired());
        }

        [Fact]
        public void ByteWrapFillsABufferToItsLastByteAndKeepsCharsTwoBytesWide()
        {
            // The buffer is sized as 2 bytes for the char, 6 for the two-char array and 4 for the
            // empty byte array. CurrentIndex reaching 12 shows each write used exactly its share.
            byte[] buffer = new byte[2 + 6 + 4];
            ByteWrap wrap = new ByteWrap(buffer);
            wrap.SetChar('é');
            wrap.SetCharArray("ab".ToCharArray());
            // Even an empty byte array takes 4 bytes of the buffer.
            wrap.JoinByteArray(new byte[0]);
            Assert.Equal(buffer.Length, wrap.CurrentIndex());

            ByteWrap read = new ByteWrap(buffer);
            Assert.Equal('é', read.GetChar());
            Assert.Equal("ab", new string(read.GetCharArray()));
            // Reads must come in the same order as the writes, since the wrap keeps one running
            // index.
            Assert.Empty(read.GetByteArray());

            // Without room for the whole array nothing is written.
            ByteWrap small = new ByteWrap(new byte[5]);
            // 5 bytes is one short of the 6 this array needs, so the index stays at 0 and no
            // partial write advances it.
            small.SetCharArray("ab".ToCharArray());
            Assert.Equal(0, small.CurrentIndex());
        }
    }
}
