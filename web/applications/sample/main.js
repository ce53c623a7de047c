function OnNewShellUI(shellUI) {
    console.log("Sample application loaded");
}
