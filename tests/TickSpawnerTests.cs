// Each test starts the plug-in through example's Host, the way the game with BepInEx hosts it.
using Photon.Pun;
using UnityEngine;
using Xunit;

// The stand-ins hold static state (one engine, one network), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests drive the tick-spawner plug-in through a Host that takes scripted input steps. Each
/// Host.Line call runs one step and returns the text it produced, including log lines and the drawn
/// picker or notice. Every test builds a fresh Host with the given player names and then checks
/// three things: the picker heading and rows, the status notices, and how many Bugfix objects
/// remain. Multi-step cases use Run, which joins the output of several steps so that one assertion
/// can span all of them.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The picker's heading; whether it appears in a step's output shows whether the picker was
    /// drawn in that step.
    /// </summary>
    const string Title = "蜱虫 · 选择目标";
    /// <summary>
    /// Joins the outputs in order, so a Contains check passes if any of the steps printed the text.
    /// </summary>
    static string Run(Host host, params string[] lines) => string.Concat(lines.Select(host.Line));

    [Fact]
    public void StartLogsReadyAndInstallsHuntCompatibility()
    {
        // Flush returns the startup log, which includes the ready line and the message that Hunt
        // compatibility is installed.
        var output = new Host("Alice", "Bob").Flush();
        Assert.Contains("[Info   :Tick Spawner] Tick Spawner 0.1.7 ready.", output);
        Assert.Contains("Hunt optional keyboard compatibility active", output);
    }

    [Fact]
    public void NTogglesAndEscClosesThePicker()
    {
        var host = new Host("Alice", "Bob");
        Assert.Contains(Title, host.Line("N"));
        Assert.DoesNotContain(Title, host.Line("N"));
        Assert.Contains(Title, host.Line("N"));
        Assert.DoesNotContain(Title, host.Line("Esc"));
    }

    [Theory]
    [InlineData("pause")] [InlineData("window")] [InlineData("type")]
    public void BlockedInputClosesThePickerAndIgnoresN(string block)
    {
        var host = new Host("Alice", "Bob");
        // "lag" keeps the spawn unconfirmed, so the pending notice for the second player stays up
        // when the block arrives.
        Run(host, "N", "lag", "Down", "Enter");
        var output = host.Line(block);
        Assert.DoesNotContain(Title, output); Assert.DoesNotContain("正在给 Bob", output);
        Assert.DoesNotContain(Title, host.Line("N"));
        // Sending the same block command again lifts it, and the pending notice returns; blocking
        // only hides the notice and does not discard it.
        Assert.Contains("正在给 Bob", host.Line(block));
    }

    [Fact]
    public void MissingGuiLeftRoomOrNoLocalCharacterKeepThePickerShut()
    {
        var host = new Host("Alice", "Bob");
        // The GUI manager is destroyed while the picker is open; the next N must not redraw the
        // picker.
        host.Line("N"); UnityEngine.Object.Destroy(GUIManager.instance.gameObject);
        Assert.DoesNotContain(Title, host.Line("N"));
        host = new Host("Alice", "Bob");
        host.Line("N"); PhotonNetwork.LeaveRoom();
        Assert.DoesNotContain(Title, host.Line("N"));
        host = new Host("Alice", "Bob");
        UnityEngine.Object.Destroy(Character.localCharacter.gameObject);
        Assert.DoesNotContain(Title, host.Line("N"));
    }

    [Fact]
    public void UpWrapsToTheLastTarget()
    {
        // Up from the first of three rows wraps to the third row, and the counter reads 3 / 3.
        var output = Run(new Host("Alice", "Bob", "Carol"), "N", "Up");
        Assert.Contains("     Alice（自己）    蜱虫 0只", output); Assert.Contains("▶  Carol    蜱虫 0只", output);
        Assert.Contains("本机每人最多1只 · 3 / 3", output);
    }

    [Fact]
    public void ListsLivingLoadedCharactersByOwnerThenView()
    {
        var host = new Host("Alice", "Bob", "Carol");
        // A second character is spawned for the second player's owner, so that owner has two rows,
        // one per view.
        host.Spawn(host.Find("Bob").photonView.Owner, true);
        Run(host, "join Dave", "die Carol", "join ");
        // Dave has joined but is not loaded, and Carol is dead, so neither is listed; the rows
        // keep owner order, and the two views of the same owner stay together.
        var rows = host.Line("N").Split('\n').Where(l => l.Contains("蜱虫 0只")).Select(l => l.Trim(' ', '|', '▶')).ToArray();
        Assert.Equal(new[] { "Alice（自己）    蜱虫 0只", "Bob    蜱虫 0只", "Bob    蜱虫 0只" }, rows);
        // Loading a player rebuilds the list and moves the selection back to the first row.
        Assert.Contains("▶  Alice", host.Line("load Dave")); Assert.Contains("Dave    蜱虫 0只", host.Line("load "));
        // Four Downs from the first of five rows (self, two rows for the second player, Dave, the
        // last joiner) reach the fifth row, which shows a numbered fallback label.
        Assert.Contains("玩家 5    蜱虫 0只", host.Line("Down Down Down Down"));
    }

    [Fact]
    public void PagesHoldEightRowsAndAnEmptyListShowsThePlaceholder()
    {
        var host = new Host(Enumerable.Range(1, 10).Select(i => "P" + i).ToArray());
        var output = Run(host, "N", "Up");
        // Ten rows at eight per page: Up wraps to row 10, which is on page two, so P8 is absent
        // after the last heading.
        Assert.DoesNotContain("P8 ", output[output.LastIndexOf(Title)..]); Assert.Contains("▶  P10", output); Assert.Contains("本机每人最多1只 · 10 / 10", output);
        host = new Host("Alice");
        // The only character is dead, so the placeholder lines show and Enter has nothing to spawn
        // for.
        output = Run(host, "die Alice", "N Enter");
        Assert.Contains("暂无已加载的存活角色", output); Assert.Contains("存活角色加载后会自动列出", output); Assert.DoesNotContain("正在给", output);
    }

    [Fact]
    public void EnterSpawnsOneTickAndClosesThePicker()
    {
        var output = Run(new Host("Alice", "Bob", "Carol"), "N", "Down", "KeypadEnter");
        // Down selects the second row, so the spawn request names that player's actor and view.
        Assert.Contains("spawn_requested target_actor=2 target_view=2001", output);
        Assert.EndsWith("正在给 Bob 生成蜱虫…\n", output.Replace("\r", ""));
        Assert.Single(Resources.FindObjectsOfTypeAll<Bugfix>());
    }

    [Fact]
    public void SecondTickIsRefusedWhilePendingOrConfirmedAndAllowedAfterRemoval()
    {
        var host = new Host("Alice", "Bob");
        // While the first spawn is pending, a second Enter on the same target is refused.
        Assert.Contains("本机正在给这名玩家生成蜱虫，请勿重复提交", Run(host, "lag", "N", "Down", "Enter", "N", "Enter"));
        // The second "lag" releases the held confirmation, and the attach count is reported.
        Assert.Contains("本机已给 Bob 生成1只蜱虫（总附着 1 只）", host.Line("lag"));
        Assert.Contains("本机已给这名玩家生成1只蜱虫，移除后才能再生成", Run(host, "N", "Enter"));
        // Removing the tick frees the target for a new spawn.
        Assert.Contains("正在给 Bob 生成蜱虫…", Run(host, "remove Bob", "N", "Enter"));
    }

    [Fact]
    public void VanishedSelectionOnlyWarns()
    {
        var host = new Host("Alice", "Bob", "Carol");
        // The vanished selection is noticed when the picker next rebuilds; Enter in that frame only warns.
        var output = Run(host, "N", "Down", "Esc", "leave Bob", "N Enter");
        Assert.Contains("刚才的目标已失效，请重新选择后确认", output); Assert.DoesNotContain("正在给", output);
        // After the warning the selection points at a live row again, here the first row, so Enter
        // spawns.
        Assert.Contains("正在给 Alice 生成蜱虫…", host.Line("Enter"));
    }

    [Fact]
    public void FailedSpawnDestroysTheTickAndFreesTheTarget()
    {
        var host = new Host("Alice", "Bob");
        var pool = (DefaultPool)PhotonNetwork.PrefabPool; var prefab = pool.ResourceCache["BugfixOnYou"];
        // The prefab factory is wrapped so that each spawned tick has no observed components,
        // which makes spawn validation fail.
        pool.ResourceCache["BugfixOnYou"] = () => { var tick = prefab(); tick.GetComponent<PhotonView>().ObservedComponents.Clear(); return tick; };
        Assert.Contains("蜱虫生成失败：原生蜱虫或Photon同步组件未就绪", Run(host, "N", "Down", "Enter"));
        Assert.Empty(Resources.FindObjectsOfTypeAll<Bugfix>());
        // The original factory is restored, and the freed target accepts a new spawn.
        pool.ResourceCache["BugfixOnYou"] = prefab;
        Assert.Contains("正在给 Bob 生成蜱虫…", Run(host, "N", "Enter"));
    }

    [Fact]
    public void ConfirmedTickShowsOnTheTargetsRow()
    {
        var host = new Host("Alice", "Bob");
        // The trailing step lets the confirmation come through; the next picker then shows the
        // target with one tick.
        Assert.Contains("本机已给 Bob 生成1只蜱虫（总附着 1 只）", Run(host, "N", "Down", "Enter", ""));
        Assert.Contains("Bob    蜱虫 1只", host.Line("N"));
    }

    [Fact]
    public void UnattachedTickTimesOutAfterFourSeconds()
    {
        var host = new Host("Alice", "Bob");
        Run(host, "lag", "N", "Down", "Enter");
        // 3.9 s is still inside the limit; adding 0.2 s gives 4.1 s, which passes 4 s and removes
        // the tick.
        Assert.DoesNotContain("附着超时", host.Line("wait 3.9"));
        Assert.Contains("附着超时，已移除本次未成功的蜱虫", host.Line("wait 0.2"));
        Assert.Empty(Resources.FindObjectsOfTypeAll<Bugfix>());
    }

    [Fact]
    public void TargetLostBeforeConfirmationCancelsTheTick()
    {
        var host = new Host("Alice", "Bob");
        Assert.Contains("目标失效，已取消这次蜱虫生成", Run(host, "lag", "N", "Down", "Enter", "die Bob"));
        Assert.Empty(Resources.FindObjectsOfTypeAll<Bugfix>());
    }

    [Fact]
    public void RoomChangeDropsOldRecordsAndClearsPickerAndNotice()
    {
        var host = new Host("Alice", "Bob");
        // The room change drops the pending record, so even after 5 s there is no cancellation and
        // no timeout notice.
        var output = Run(host, "lag", "N", "Down", "Enter", "lag", "room", "wait 5");
        Assert.DoesNotContain("目标失效", output); Assert.DoesNotContain("附着超时", output);
        Assert.Contains("▶  Bob", Run(host, "N", "Down", "Enter", "N"));
        output = host.Line("room");
        // A room change closes an open picker and clears the notice, and the next N starts again
        // at the first row.
        Assert.DoesNotContain(Title, output); Assert.DoesNotContain("正在给", output);
        Assert.Contains("▶  Alice", host.Line("N"));
    }

    [Fact]
    public void NoticeHidesAfterFiveSecondsAndWhileBlocked()
    {
        var host = new Host("Alice", "Bob");
        Run(host, "N", "Down", "Enter");
        // The first pause hides the notice and the second pause shows it again.
        Assert.DoesNotContain("  | 本机已给", host.Line("pause"));
        Assert.Contains("  | 本机已给 Bob", host.Line("pause"));
        Assert.Contains("  | 本机已给 Bob", host.Line("wait 4.8"));
        // 4.8 s plus 0.3 s is 5.1 s, which is past the notice's 5 s lifetime.
        Assert.DoesNotContain("  | ", host.Line("wait 0.3"));
    }

    [Fact]
    public void HuntUpdateIsSkippedWhileThePluginHoldsTheKeyboard()
    {
        var host = new Host("Alice", "Bob");
        // With the picker closed, H reaches Hunt's Update.
        Assert.Contains("HuntMod: picker open holding", host.Line("H"));
        var output = host.Line("N");
        // While the picker is open, Hunt's Update does not run, so neither N nor H produces Hunt
        // output.
        Assert.Contains(Title, output); Assert.DoesNotContain("HuntMod", output);
        Assert.DoesNotContain("HuntMod", host.Line("H"));
        Assert.Contains("HuntMod", Run(host, "Esc", "H"));
    }

    [Fact]
    public void DisableHidesAndDestroyRemovesPatchAndUi()
    {
        var host = new Host("Alice", "Bob");
        Run(host, "N", "Down", "Enter", "N");
        // Disable hides the notice; sending disable again brings the picker back on N.
        Assert.DoesNotContain("  | ", host.Line("disable"));
        Assert.Contains(Title, Run(host, "disable", "N"));
        var update = HarmonyLib.AccessTools.Method(typeof(HuntMod.Runtime.NativeCardInput), "Update");
        // While the plug-in is loaded, the Update method of NativeCardInput carries a Harmony
        // patch.
        Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(update));
        host.Line("unload");
        Assert.Empty(Resources.FindObjectsOfTypeAll<TMPro.TMP_Text>());
        // Unloading destroys every text object and removes the prefix, so after that, H reaches
        // Hunt again.
        Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(update)?.Prefixes ?? new List<HarmonyLib.Patch>().AsReadOnly());
        Assert.Contains("HuntMod: picker open", host.Line("N H"));
    }
}
