using MelonLoader;

// How MelonLoader finds and names the mod.
[assembly: MelonInfo(typeof(FunctionalShotgun.Core), "TheGunWorksNow", "2.0.3", "FunctionalShotgun")]
[assembly: MelonGame]
