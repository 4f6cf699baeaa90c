using System.Linq;
using CyriBex.Host;
using Xunit;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void EveryModuleStartsAndTheCatalogRegistersItsItems()
        {
            var modules = GameStart.Modules();
            Assert.Equal(45, modules.Count);
            Assert.All(modules, m => Assert.True(m.On, m.Module.Name + " is off"));
            Assert.Contains(GameStart.Items(), item => item.name == "MW_SwordGale");
            Assert.Contains(GameStart.Recipes(), recipe => recipe.m_item.gameObject.name == "MW_SwordGale");
            Assert.Empty(GameStart.Warnings);
        }
    }
}
