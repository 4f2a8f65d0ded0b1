// The rules and error paths the jobs rest on.

using System.IO;
using BlogDesk;
using Xunit;

namespace BlogDesk.Tests;

/// <summary>
/// Checks the rules beneath the jobs directly, without the main job flow: which ApiException asks
/// for a new sign-in, when Updater offers and installs a version, and what Deleting.PostAsync
/// returns for each way a delete can end.
/// </summary>
public class RuleTests : DeskTest
{
    [Fact]
    public void OnlyA401AsksForANewSignIn() => Run(async () =>
    {
        await Owner();
        var wrong = await Assert.ThrowsAsync<ApiException>(() => Api.SignInAsync("sam", "not my password"));
        // A wrong password is an error but not a 401, so SignInNeeded stays false.
        Assert.False(wrong.SignInNeeded);
        await Api.CallAsync("logout");
        // After logout the site answers 401, and only then is SignInNeeded true.
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => Api.CallAsync("me"))).SignInNeeded);
        StopSite();
        var away = await Assert.ThrowsAsync<ApiException>(() => Api.CallAsync("status"));
        // A site that can't be reached is not a sign-in problem.
        Assert.False(away.SignInNeeded);
        Assert.StartsWith("Couldn't reach", away.Message);
    });

    [Fact]
    public void UpdaterOffersOnlyANewerVersionAndRefusesADamagedDownload() => Run(async () =>
    {
        StartSite("0.9.0");
        await Owner();
        // 0.9.0 is older than the running version, so nothing is offered.
        Assert.Null(await Updater.CheckAsync());

        StartSite("1.0.10");
        await Owner();
        var (version, url, sha256) = (await Updater.CheckAsync())!.Value;
        Assert.Equal("1.0.10", version);
        // Every occurrence of the hash's first character is swapped for another letter, which
        // gives a wrong hash. The install therefore throws and opens nothing.
        var damaged = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.InstallAsync(version, url, sha256.Replace(sha256[0], sha256[0] == 'a' ? 'b' : 'a')));
        Assert.StartsWith("The download of Blog Desk 1.0.10 was damaged", damaged.Message);
        Assert.Empty(OpenedAddresses());
    });

    [Fact]
    public void DeletingSaysWhetherThePostStaysDeleted() => Run(async () =>
    {
        await Owner();
        var post = (await Api.CallAsync("post_save", new { id = "", title = "Maybe", topics = "", body = "", publish = "yes" }))["post"]!;
        var main = await Main();
        async Task<bool> Delete(string button, string? undoButton)
        {
            Task<bool>? deleting = null;
            // PostAsync starts on the UI thread, and its task is picked up once it has been set.
            main.BeginInvoke(new Action(() => deleting = Deleting.PostAsync(main, post)));
            Press(await Window<WhatHappensDialog>(), button);
            if (undoButton != null) Press(await Window<UndoDialog>(), undoButton);
            if (undoButton == "Undo") await Box();
            // Until waits for the task to be set, and then the task's own result is awaited.
            return await await Until(() => deleting, "the delete");
        }
        async Task<int> Posts() => Api.A(await Api.CallAsync("posts"), "posts").Count;

        // Cancel and Undo both return false and leave the post in place. Only OK returns true and
        // removes it.
        Assert.False(await Delete("Cancel", null));
        Assert.Equal(1, await Posts());
        Assert.False(await Delete("Delete the post", "Undo"));
        Assert.Equal(1, await Posts());
        Assert.True(await Delete("Delete the post", "OK"));
        Assert.Equal(0, await Posts());
    });
}
