using System.Collections.Generic;
using Evleren.Ardent.Data;
using Evleren.Core.Networking;
using Xunit;

namespace Tests
{
    /// <summary>The byte formats that travel between GM and players and into saved sessions.</summary>
    public class DataFormatTests
    {
        [Fact]
        public void TagsEqualByValueAndTypeAndSurviveBytes()
        {
            Tag tag = new Tag("Goblin", "Enemy");
            Tag back = new Tag();
            back.InitilizeFromByteArray(tag.ToByteArray());

            Assert.Equal(tag, back);
            Assert.True(tag == back);
            Assert.NotEqual(new Tag("Goblin", "Ally"), tag);
            Assert.Contains(back, new List<Tag> { new Tag("Goblin", "Enemy") });
        }

        [Fact]
        public void ChosenStageDataCarriesEveryFieldWithTheMarker()
        {
            ChosenStageData state = new ChosenStageData
            {
                stateName = "Far", stateInfo = null, markerId = "forest_target", myState = VisState.e_Reveal,
                chosenIndex = 2, stateRotation = 45.5f
            };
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
            party.playerCharacters.Add(new PlayerCharacter { characterName = "Ayla", iconName = null, assetBundleName = "characters", prefabName = "ranger" });
            party.playerCharacters.Add(new PlayerCharacter { characterName = "Bram", assetBundleName = "characters", prefabName = "knight" });
            ArdentPartyDataMessage readParty = new ArdentPartyDataMessage();
            readParty.InitilizeFromByteArray(party.ToByteArray());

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
            session.CreateStage("forest_target", stage);

            Session back = new Session();
            back.InitilizeFromByteArray(session.ToByteArray());

            Assert.Equal("Night Raid", back.sessionName);
            Session.StageTransform readStage = back.GetStageTransform("forest_target");
            Assert.Equal("Forest", readStage.name);
            Assert.Equal("Far", Assert.Single(readStage.approachData).stateName);
            Assert.Equal(new List<string> { "stages", "markers" }, back.GetStageAssetBundles());
            Assert.Equal(new List<string> { "markers" }, back.GetDataSetsRequired());
        }
    }
}
