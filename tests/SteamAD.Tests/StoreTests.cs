using System.Collections.Generic;
using SteamAD;
using UnityEngine;
using Xunit;

namespace SteamAD.Tests
{
    [Collection("Plugin")]
    public class StoreTests
    {
        [Fact]
        public void StoreKeepsMarksInTheCharacter()
        {
            EngineHost.Reset();
            Player first = new GameObject("Player").AddComponent<Player>();
            Store.Sync(first);
            Store.Tamed.Add("Boar");
            Store.Nums.Set("star.creature:Boar", 2);
            Store.AddJournal("creature:Boar", St.Complete);
            Store.Flush(true);

            Player second = new GameObject("Player").AddComponent<Player>();
            second.m_customData = new Dictionary<string, string>(first.m_customData);
            Store.Sync(second);
            Assert.True(Store.Tamed.Contains("Boar"));
            Assert.Equal(2.0, Store.Nums.Get("star.creature:Boar"));
            Assert.Equal(St.Complete, Store.Journal[Store.Journal.Count - 1].Stage);
            Store.Reset();
        }
    }
}
