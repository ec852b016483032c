/*
 * Builds the main window as the program does, on the shared UI thread and a fresh data folder with
 * one saved account, and checks that the single tree has a row keyed "a:" plus the account id
 * whose text shows the address.
 */
using DalteRix.Core;
using DalteRix.UI;
using static DalteRix.Tests.TestEnv;

namespace DalteRix.Tests;

/// <summary>Запуск программы: главное окно, собранное как в Program.Main, на папке данных с одним ящиком.</summary>
[Collection("serial")]
public class StartTests
{
    [Fact]
    public void MainWindowHoldsTheAccountRow()
    {
        TestEnv.RunUi(() =>
        {
            TestEnv.ResetStores();
            var account = TestEnv.NewAccount();
            AccountStore.Load();

            var main = TestEnv.NewMainForm();

            var tree = All(main).OfType<NativeTreeView>().Single();
            var row = tree.Nodes.Find("a:" + account.Id, false).Single();
            Assert.Contains(account.Email, row.Text);
            return Task.CompletedTask;
        });
    }
}
