/*
 * Runs a scripted in-game check of summon, song and field skills, and then of a stage change, as a
 * coroutine that Unity steps one MoveNext at a time. MapMechanics builds a MapMechanicsRun at step
 * 0. Each step acts on Playtest.actor, records results through Playtest.Check, stores the next
 * wait or capture in current, and names the next step. The helpers StepUntilFree, CheckExpired,
 * CaptureGamaken and AwaitStage choose the next step where a step loops or branches. Components,
 * spawned masters, saved health values and the counter live in fields that carry over between
 * steps, and the closure holds the victim that the projectile filters compare against.
 */
namespace JiraiyaMod {
    public static partial class Playtest {
        private sealed partial class MapMechanicsRun : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each call runs the step that step names, and returns true with current as the instruction
            /// Unity waits on before the next step. Returning false ends the test.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // Live steps run from 0 to 27. The value -1 marks a step that is running or a run
                // that has ended, and -2 marks a disposed run.
                switch (step)
                {
                    // Both -1 and -2 land here, so once a run returns false or a step throws,
                    // every later call also returns false.
                    default:
                        return false;
                    case 0:
                        // step is set to -1 before the step body runs, so a step that throws leaves
                        // the coroutine on the default branch, and it ends on the next call.
                        step = -1;
                        // A new closure is made for each run. Steps 2 and 11 set its victim, and
                        // steps 13 and 14 use it to filter projectiles.
                        closure = new Playtest.MapMechanicsClosure();
                        Playtest.actor.gameObject.AddComponent<FixtureAim>();
                        // Max health and regen are raised first. Health is then set after
                        // RecalculateStats so that it takes the raised maxHealth.
                        Playtest.actor.baseMaxHealth = 100000f;
                        Playtest.actor.baseRegen = 10000f;
                        Playtest.actor.RecalculateStats();
                        Playtest.actor.healthComponent.health = Playtest.actor.maxHealth;
                        // Velocity is zeroed after the move so no leftover motion carries the
                        // actor away from the start point.
                        Playtest.actor.characterMotor.Motor.SetPosition(Playtest.naturalHome + UnityEngine.Vector3.up * 2f, true);
                        Playtest.actor.characterMotor.velocity = UnityEngine.Vector3.zero;
                        // Enumerable.First throws when no machine is named "Weapon". Because step
                        // is already -1, the run then ends on the next call.
                        Playtest.weapon = System.Linq.Enumerable.First(Playtest.actor.GetComponents<RoR2.EntityStateMachine>(), (RoR2.EntityStateMachine machine) => machine.customName == "Weapon");
                        current = new UnityEngine.WaitForSeconds(1f);
                        this.step = 1;
                        return true;
                    case 1:
                        step = -1;
                        // These components are read once here and used by later steps without
                        // further null checks.
                        extraSkills = Playtest.actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
                        summons = Playtest.actor.GetComponent<SummonOwner>();
                        sage = Playtest.actor.GetComponent<SageController>();
                        // The placement point is the anchor for the target spawn and every
                        // Bunta capture.
                        Playtest.Check("Map_Bunta_Placement", SummonActor.Placement(Playtest.actor, out placement, out float scale), string.Concat("scale=", scale.ToString(), " point=", placement.ToString()));
                        // The beetle is placed 10 units forward of the Bunta point, at the height
                        // Combat.Ground returns, plus one unit.
                        targetMaster = Playtest.Target("BeetleMaster", Combat.Ground(placement + UnityEngine.Vector3.forward * 10f, 80f) + UnityEngine.Vector3.up);
                        current = new UnityEngine.WaitForSeconds(0.6f);
                        this.step = 2;
                        return true;
                    case 2:
                        step = -1;
                        // Unity's bool test on targetMaster sends a destroyed or missing master to
                        // a null victim.
                        closure.victim = targetMaster ? targetMaster.GetBody() : null;
                        if (closure.victim)
                        {
                            // The high health keeps the victim alive through every later hit, so
                            // each health drop can be measured.
                            closure.victim.baseMaxHealth = 100000f;
                            closure.victim.RecalculateStats();
                            closure.victim.healthComponent.health = closure.victim.maxHealth;
                        }
                        // With no victim healthBefore is 0, and the check in step 3 also needs a
                        // victim, so a missing victim fails instead of passing.
                        healthBefore = closure.victim ? closure.victim.healthComponent.health : 0f;
                        // One charge is given before each summon so the summon is not refused for
                        // lack of stock.
                        extraSkills.extraFirst.stock = 1;
                        summons.Bunta();
                        // bunta is read at once and is used later by StepUntilFree and by the
                        // expiry test in steps 6 and 7.
                        bunta = summons.bunta;
                        // The same camera arguments are used for all three Bunta captures, so the
                        // shots can be compared.
                        current = Playtest.Capture("MapBuntaLanding", 1.2f, placement + UnityEngine.Vector3.up * 7f, new UnityEngine.Vector3(26f, 12f, 29f));
                        this.step = 3;
                        return true;
                    case 3:
                        step = -1;
                        Playtest.Check("Bunta_Landing_Damage", closure.victim && closure.victim.healthComponent.health < healthBefore, "");
                        // The feet position is saved before any push, so StepUntilFree can measure
                        // how far the actor moved.
                        feetBefore = Playtest.actor.footPosition;
                        // From here counter counts fixed updates for StepUntilFree. It later holds a
                        // projectile count and then seconds spent waiting for the stage.
                        counter = 0;
                        return StepUntilFree();
                    case 4:
                        step = -1;
                        // The counter is increased before the helper runs. Pushes happen at counts
                        // 0 to 39, which makes 40 pushes, and the check runs at count 40.
                        counter++;
                        return StepUntilFree();
                    case 5:
                        step = -1;
                        // Destroyed oil actors test false, so only live patches owned by the actor
                        // count. More than 5 are needed.
                        Playtest.Check("Bunta_Shared_Oil", System.Linq.Enumerable.Count(OilSystem.Actors, (OilActor p) => p && p.kind == OilSystem.Kind.Patch && p.owner == Playtest.actor) > 5, "");
                        if (closure.victim)
                        {
                            Playtest.Check("Bunta_Coats_Target", closure.victim.HasBuff(Plugin.OiledBuff), "");
                        }
                        // healthBefore is read again here, so the sword check measures only damage
                        // taken during the next capture.
                        healthBefore = closure.victim ? closure.victim.healthComponent.health : 0f;
                        current = Playtest.Capture("MapBuntaSword", 5f, placement + UnityEngine.Vector3.up * 7f, new UnityEngine.Vector3(26f, 12f, 29f));
                        this.step = 6;
                        return true;
                    case 6:
                        step = -1;
                        Playtest.Check("Bunta_Tanto_Damage", closure.victim && closure.victim.healthComponent.health < healthBefore, "");
                        // If Bunta is already gone, the 2 s wait is skipped and the expiry check
                        // runs at once.
                        if (!bunta)
                        {
                            return CheckExpired();
                        }
                        current = new UnityEngine.WaitForSeconds(2f);
                        this.step = 7;
                        return true;
                    case 7:
                        step = -1;
                        return CheckExpired();
                    case 8:
                        step = -1;
                        // CheckExpired summons twice, so exactly one Bunta owned by the actor must
                        // be present here.
                        Playtest.Check("Bunta_One_Active", System.Linq.Enumerable.Count(UnityEngine.Object.FindObjectsOfType<SummonActor>(), (SummonActor a) => a.owner == Playtest.actor && a.kind == SummonKind.Bunta) == 1, "");
                        // Summons and oil are cleared so nothing left over affects the placement
                        // test under the ceiling.
                        summons.Clear();
                        Playtest.ClearOil();
                        // The primitive cube is one unit per side. Scaled to 38 high and centred
                        // 20 up, it spans from 1 to 39 units above the feet, leaving almost no
                        // headroom.
                        ceiling = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
                        ceiling.layer = RoR2.LayerIndex.world.intVal;
                        ceiling.transform.position = Playtest.actor.footPosition + UnityEngine.Vector3.up * 20f;
                        ceiling.transform.localScale = new UnityEngine.Vector3(140f, 38f, 140f);
                        // One fixed update passes before the placement query runs against the new
                        // cube.
                        current = new UnityEngine.WaitForFixedUpdate();
                        this.step = 9;
                        return true;
                    case 9:
                        step = -1;
                        bool placed = SummonActor.Placement(Playtest.actor, out UnityEngine.Vector3 _, out float _);
                        extraSkills.extraFirst.stock = 1;
                        summons.Bunta();
                        // The check passes only when placement failed, the stock is still 1, so
                        // nothing was spent, and no Bunta was made.
                        Playtest.Check("Unusable_Placement_No_Cost", !placed && extraSkills.extraFirst.stock == 1 && !summons.bunta, "placement=" + placed + " stock=" + extraSkills.extraFirst.stock);
                        UnityEngine.Object.Destroy(ceiling);
                        summons.Clear();
                        current = new UnityEngine.WaitForSeconds(0.3f);
                        this.step = 10;
                        return true;
                    case 10:
                        step = -1;
                        if (targetMaster)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(targetMaster.gameObject);
                        }
                        // The replacement beetle is placed 8 units forward of the actor's current
                        // feet, not of the earlier Bunta point.
                        targetMaster = Playtest.Target("BeetleMaster", Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 8f, 80f) + UnityEngine.Vector3.up);
                        current = new UnityEngine.WaitForSeconds(2f);
                        this.step = 11;
                        return true;
                    case 11:
                        step = -1;
                        closure.victim = targetMaster ? targetMaster.GetBody() : null;
                        if (closure.victim)
                        {
                            // The victim is moved back to the spot 8 units ahead after the 2 s
                            // wait, so its distance to Gamaken is known when the check runs.
                            closure.victim.characterMotor.Motor.SetPosition(Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 8f, 80f) + UnityEngine.Vector3.up, true);
                            closure.victim.characterMotor.velocity = UnityEngine.Vector3.zero;
                        }
                        current = new UnityEngine.WaitForFixedUpdate();
                        this.step = 12;
                        return true;
                    case 12:
                        step = -1;
                        // Gamaken is spawned 3 units ahead, which puts it between the actor and
                        // the victim standing 8 units ahead.
                        gamaken = SummonActor.Spawn(Playtest.actor, SummonKind.Gamaken, Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 3f, 80f), UnityEngine.Vector3.forward, 1f, false, 1f);
                        current = new UnityEngine.WaitForSeconds(0.25f);
                        this.step = 13;
                        return true;
                    case 13:
                        {
                            step = -1;
                            // Without a target or victim, both Gamaken checks are skipped and only
                            // the capture runs.
                            if (!targetMaster || !closure.victim)
                            {
                                return CaptureGamaken();
                            }
                            RoR2.CharacterAI.BaseAI component = targetMaster.GetComponent<RoR2.CharacterAI.BaseAI>();
                            float distance = UnityEngine.Vector3.Distance(closure.victim.corePosition, gamaken.origin);
                            // The check passes when the beetle AI's current enemy is a game object
                            // whose name contains "GamakenGuard". The detail logs that name, or
                            // "none", and the distance.
                            Playtest.Check("Gamaken_Attracts_Attention", component && component.currentEnemy.gameObject && component.currentEnemy.gameObject.name.Contains("GamakenGuard"), string.Concat("target=", component && (bool)component.currentEnemy.gameObject ? component.currentEnemy.gameObject.name : "none", " distance=", distance.ToString()));
                            UnityEngine.GameObject fireball = RoR2.LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/Projectiles/Fireball");
                            // If the Fireball prefab does not load, the interception check is
                            // logged as NOT_TESTED instead of failing.
                            if (!fireball)
                            {
                                Playtest.Log("NOT_TESTED native Fireball fixture unavailable");
                                return CaptureGamaken();
                            }
                            // The fireball belongs to the victim. It starts 4 up and 8 forward of
                            // Gamaken and faces back toward it. At speed 2 it covers about 0.6
                            // units during the 0.3 s wait.
                            RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
                            {
                                projectilePrefab = fireball,
                                owner = closure.victim.gameObject,
                                position = gamaken.origin + UnityEngine.Vector3.up * 4f + UnityEngine.Vector3.forward * 8f,
                                rotation = RoR2.Util.QuaternionSafeLookRotation(UnityEngine.Vector3.back),
                                damage = 10f,
                                force = 0f,
                                crit = false,
                                speedOverride = 2f
                            });
                            // counter now counts the matching projectiles straight after firing. The
                            // check below needs this to be above zero, so a fireball that never
                            // spawned cannot pass as intercepted.
                            counter = System.Linq.Enumerable.Count(UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>(), new System.Func<RoR2.Projectile.ProjectileController, bool>(closure.FiredByVictim));
                            current = new UnityEngine.WaitForSeconds(0.3f);
                            this.step = 14;
                            return true;
                        }
                    case 14:
                        step = -1;
                        // The check passes only if a victim fireball existed right after firing
                        // and none remains 0.3 s later.
                        Playtest.Check("Gamaken_Intercepts_Projectile", counter > 0 && !System.Linq.Enumerable.Any(UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>(), new System.Func<RoR2.Projectile.ProjectileController, bool>(closure.FlyingFromVictim)), "");
                        return CaptureGamaken();
                    case 15:
                        {
                            step = -1;
                            if (gamaken)
                            {
                                // Gamaken is removed, the victim is healed to full, and the actor
                                // is moved home, so the song steps start from a known state.
                                UnityEngine.Networking.NetworkServer.Destroy(gamaken.gameObject);
                            }
                            if (closure.victim)
                            {
                                closure.victim.baseMaxHealth = 100000f;
                                closure.victim.RecalculateStats();
                                closure.victim.healthComponent.health = closure.victim.maxHealth;
                            }
                            Playtest.actor.characterMotor.Motor.SetPosition(Combat.Ground(Playtest.naturalHome, 80f) + UnityEngine.Vector3.up * 2f, true);
                            Playtest.actor.characterMotor.velocity = UnityEngine.Vector3.zero;
                            current = new UnityEngine.WaitForSeconds(0.3f);
                            this.step = 16;
                            return true;
                        }
                    case 16:
                        {
                            step = -1;
                            // The titan is grounded 16 units ahead. The wisp is placed 12 ahead
                            // and 6 up without grounding, which makes it the airborne target.
                            titanMaster = Playtest.Target("TitanMaster", Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 16f, 80f) + UnityEngine.Vector3.up);
                            wispMaster = Playtest.Target("WispMaster", Playtest.actor.corePosition + UnityEngine.Vector3.forward * 12f + UnityEngine.Vector3.up * 6f);
                            current = new UnityEngine.WaitForSeconds(0.8f);
                            this.step = 17;
                            return true;
                        }
                    case 17:
                        step = -1;
                        titan = titanMaster ? titanMaster.GetBody() : null;
                        wisp = wispMaster ? wispMaster.GetBody() : null;
                        if (wisp)
                        {
                            // Only the wisp gets high health, so it survives Goemon and its health
                            // drop can be read. The titan keeps its own health.
                            wisp.baseMaxHealth = 100000f;
                            wisp.RecalculateStats();
                            wisp.healthComponent.health = wisp.maxHealth;
                        }
                        // One charge is put in the second extra slot before sage.Begin. The stage
                        // steps later read this slot's stock and cooldown.
                        extraSkills.extraSecond.stock = 1;
                        sage.Begin();
                        current = new UnityEngine.WaitForSeconds(0.2f);
                        this.step = 18;
                        return true;
                    case 18:
                        step = -1;
                        // FrogSong is queued on the Weapon machine, and the capture gives it time
                        // to run.
                        Playtest.weapon.SetNextState(new FrogSong());
                        current = Playtest.Capture("MapFrogSong", 1.5f, Playtest.actor.corePosition + UnityEngine.Vector3.up * 0.4f, new UnityEngine.Vector3(0.4f, 0.3f, 3.6f));
                        this.step = 19;
                        return true;
                    case 19:
                        step = -1;
                        // The ordinary target must carry both SongBuff and Nullified. The detail
                        // logs whether it is alive and its range, or -1 when there is no victim.
                        Playtest.Check("Song_Ordinary_Control", closure.victim && closure.victim.HasBuff(Plugin.SongBuff) && closure.victim.HasBuff(RoR2.RoR2Content.Buffs.Nullified), "alive=" + (closure.victim && closure.victim.healthComponent.alive) + " range=" + ((bool)closure.victim ? UnityEngine.Vector3.Distance(closure.victim.corePosition, Playtest.actor.corePosition) : (-1f)));
                        Playtest.Check("Song_Boss_Slow", titan && titan.HasBuff(Plugin.SongBuff), "");
                        Playtest.Check("Song_Airborne", wisp && wisp.HasBuff(Plugin.SongBuff), "");
                        // healthBefore now holds the wisp's health, and the titan gets its own
                        // field.
                        healthBefore = wisp ? wisp.healthComponent.health : 0f;
                        titanHealthBefore = titan ? titan.healthComponent.health : 0f;
                        Playtest.weapon.SetNextState(new Goemon());
                        current = Playtest.Capture("MapGoemonParticipants", 1.3f, Playtest.actor.corePosition + UnityEngine.Vector3.forward, new UnityEngine.Vector3(2.3f, 0.8f, 4f));
                        this.step = 20;
                        return true;
                    case 20:
                        step = -1;
                        // A second, wider capture gives Goemon more time before the damage checks
                        // run.
                        current = Playtest.Capture("MapGoemonField", 1.4f, Playtest.actor.corePosition + UnityEngine.Vector3.forward * 18f + UnityEngine.Vector3.up * 5f, new UnityEngine.Vector3(26f, 15f, 24f));
                        this.step = 21;
                        return true;
                    case 21:
                        step = -1;
                        Playtest.Check("Goemon_Airborne_Damage", wisp && wisp.healthComponent.health < healthBefore, "");
                        Playtest.Check("Goemon_Boss_Damage", titan && titan.healthComponent.health < titanHealthBefore, "");
                        // At least 6 burning patches from any owner must remain after the
                        // captures.
                        Playtest.Check("Goemon_Lingering_Field", System.Linq.Enumerable.Count(OilSystem.Actors, (OilActor p) => p && p.kind == OilSystem.Kind.Patch && p.burning) >= 6, "");
                        // All three masters are destroyed and the oil is cleared before the 2 s
                        // wait, so the next Goemon runs with no targets.
                        if (targetMaster)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(targetMaster.gameObject);
                        }
                        if (titanMaster)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(titanMaster.gameObject);
                        }
                        if (wispMaster)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(wispMaster.gameObject);
                        }
                        Playtest.ClearOil();
                        current = new UnityEngine.WaitForSeconds(2f);
                        this.step = 22;
                        return true;
                    case 22:
                        {
                            step = -1;
                            // The check passes when no Bunta owned by the actor exists after the
                            // first Goemon.
                            Playtest.Check("Participant_View_No_Bunta", !System.Linq.Enumerable.Any(UnityEngine.Object.FindObjectsOfType<SummonActor>(), (SummonActor a) => a.kind == SummonKind.Bunta && a.owner == Playtest.actor), "");
                            // Goemon runs again with the field cleared, and this run is only
                            // captured.
                            Playtest.weapon.SetNextState(new Goemon());
                            current = Playtest.Capture("MapGoemonClear", 1.6f, Playtest.actor.corePosition + UnityEngine.Vector3.forward * 2f, new UnityEngine.Vector3(4f, 1.6f, 6f));
                            this.step = 23;
                            return true;
                        }
                    case 23:
                        step = -1;
                        // The oil left by the second Goemon is cleared before the stage change.
                        Playtest.ClearOil();
                        current = new UnityEngine.WaitForSeconds(1f);
                        this.step = 24;
                        return true;
                    case 24:
                        {
                            step = -1;
                            // FirstOrDefault gives null when no scene has that base name. The run
                            // then logs NOT_TESTED and ends without the stage checks.
                            nextScene = System.Linq.Enumerable.FirstOrDefault(RoR2.SceneCatalog.allSceneDefs, (RoR2.SceneDef s) => s.baseSceneName == "blackbeach");
                            if (!nextScene)
                            {
                                Playtest.Log("NOT_TESTED stage fixture unavailable");
                                return false;
                            }
                            // The cooldown is saved before the stage change, so step 26 can log
                            // the before and after values.
                            sageCooldown = extraSkills.extraSecond.cooldownRemaining;
                            // The master is kept because the stage change replaces the body. Step
                            // 26 fetches the new body from it.
                            master = Playtest.actor.master;
                            RoR2.Run.instance.AdvanceStage(nextScene);
                            // From here the counter counts one-second polls in AwaitStage.
                            counter = 0;
                            return AwaitStage();
                        }
                    case 25:
                        step = -1;
                        counter++;
                        return AwaitStage();
                    case 26:
                        {
                            step = -1;
                            // Playtest.actor is pointed at the new body, or at null if the master
                            // has none.
                            Playtest.actor = master ? master.GetBody() : null;
                            Playtest.Check("Stage_Transition", RoR2.SceneInfo.instance && RoR2.SceneInfo.instance.sceneDef == nextScene, "");
                            Playtest.Check("Stage_Cleans_Actors", UnityEngine.Object.FindObjectsOfType<SummonActor>().Length == 0 && OilSystem.Actors.Count == 0, "");
                            // After the stage change the sage must be inactive and the second slot
                            // must have no stock. The detail logs the saved cooldown beside the
                            // new one.
                            Playtest.Check("Stage_Sage_Cooldown", Playtest.actor && !Playtest.actor.GetComponent<SageController>().Active && Playtest.actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock == 0, "before=" + sageCooldown + " after=" + ((bool)Playtest.actor ? Playtest.actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.cooldownRemaining : (-1f)));
                            // The screenshot is written into the Playtest.evidence folder.
                            UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Playtest.evidence, "NextStageHUD.png"));
                            current = new UnityEngine.WaitForSeconds(0.3f);
                            this.step = 27;
                            return true;
                        }
                    case 27:
                        step = -1;
                        // The master is dropped before the run ends with false.
                        master = null;
                        return false;
                }
            }

            /// <summary>
            /// Pushes the actor 0.1 units right on each fixed update for 40 updates, about 4 units
            /// at most. It then requires the feet to have moved more than 1 unit from feetBefore and the
            /// summon to have no colliders, so Bunta does not trap the player.
            /// </summary>
            private bool StepUntilFree()
            {
                if (counter < 40)
                {
                    // Root motion is added on each fixed update, so the motor moves the actor
                    // along +x instead of being teleported.
                    Playtest.actor.characterMotor.rootMotion += UnityEngine.Vector3.right * 0.1f;
                    current = new UnityEngine.WaitForFixedUpdate();
                    this.step = 4;
                    return true;
                }
                // The distance is measured from feetBefore, so 40 pushes of 0.1 give a limit of
                // about 4 units against the 1 unit required.
                Playtest.Check("Bunta_Player_Free", UnityEngine.Vector3.Distance(Playtest.actor.footPosition, feetBefore) > 1f && bunta.GetComponentsInChildren<UnityEngine.Collider>().Length == 0, "moved=" + UnityEngine.Vector3.Distance(Playtest.actor.footPosition, feetBefore) + " summon colliders=" + bunta.GetComponentsInChildren<UnityEngine.Collider>().Length);
                current = Playtest.Capture("MapBuntaOil", 3f, placement + UnityEngine.Vector3.up * 7f, new UnityEngine.Vector3(26f, 12f, 29f));
                this.step = 5;
                return true;
            }

            /// <summary>
            /// Records whether Bunta has expired, then summons twice with a charge given before
            /// each call, so step 8 can check that a second summon leaves only one Bunta.
            /// </summary>
            private bool CheckExpired()
            {
                Playtest.Check("Bunta_Expires", !bunta, "");
                extraSkills.extraFirst.stock = 1;
                summons.Bunta();
                extraSkills.extraFirst.stock = 1;
                summons.Bunta();
                current = new UnityEngine.WaitForSeconds(0.1f);
                this.step = 8;
                return true;
            }

            /// <summary>
            /// Shared by the three ways out of steps 13 and 14, so the Gamaken capture and step 15
            /// run in every case.
            /// </summary>
            private bool CaptureGamaken()
            {
                current = Playtest.Capture("MapGamaken", 0.7f, Playtest.actor.corePosition + UnityEngine.Vector3.up * 3f, new UnityEngine.Vector3(11f, 5f, 15f));
                this.step = 15;
                return true;
            }

            /// <summary>
            /// Polls once a second, for up to 60 s, until the loaded scene is nextScene. It then waits
            /// another 3 s so the body can respawn. If the limit runs out it carries on anyway, and
            /// Stage_Transition fails.
            /// </summary>
            private bool AwaitStage()
            {
                // The loop goes on while fewer than 60 polls have passed and the loaded scene is
                // not nextScene. A missing SceneInfo also counts as not loaded.
                if (counter < 60 && (!RoR2.SceneInfo.instance || RoR2.SceneInfo.instance.sceneDef != nextScene))
                {
                    current = new UnityEngine.WaitForSeconds(1f);
                    this.step = 25;
                    return true;
                }
                current = new UnityEngine.WaitForSeconds(3f);
                this.step = 26;
                return true;
            }

            /// <summary>
            /// Both Current views return the same field: the instruction set by the last step.
            /// </summary>
            object global::System.Collections.Generic.IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                // A run cannot restart. A fresh one has to come from MapMechanics.
                throw new global::System.NotSupportedException();
            }
            object global::System.Collections.IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The map mechanics pass that Mechanics runs last: MapMechanicsRun steps through it from step 0.
        /// </summary>
        static System.Collections.IEnumerator MapMechanics()
        {
            // Each call returns a new run at step 0, so field state is not shared between runs.
            // Playtest statics are the exception.
            return new MapMechanicsRun(0);
        }

        private sealed partial class MapMechanicsRun
        {
            /// <summary>
            /// This holds the step that the next MoveNext call runs.
            /// </summary>
            private int step;
            /// <summary>
            /// This holds the value Unity waits on before calling MoveNext again.
            /// </summary>
            private object current;
            private MapMechanicsClosure closure;
            private ExtraSkillSlots.ExtraSkillLocator extraSkills;
            private SummonOwner summons;
            private SageController sage;
            /// <summary>
            /// Set by the placement query in step 1, this point anchors the first target and every
            /// Bunta capture.
            /// </summary>
            private UnityEngine.Vector3 placement;
            private RoR2.CharacterMaster targetMaster;
            /// <summary>
            /// This first holds the victim's health and later the wisp's, each read just before the
            /// attack it measures.
            /// </summary>
            private float healthBefore;
            private SummonActor bunta;
            private UnityEngine.Vector3 feetBefore;
            private UnityEngine.GameObject ceiling;
            private SummonActor gamaken;
            private RoR2.CharacterMaster titanMaster;
            private RoR2.CharacterMaster wispMaster;
            private RoR2.CharacterBody titan;
            private RoR2.CharacterBody wisp;
            private float titanHealthBefore;
            private RoR2.SceneDef nextScene;
            private int counter;
            private float sageCooldown;
            /// <summary>
            /// This keeps the master across the stage change and is cleared in step 27.
            /// </summary>
            private RoR2.CharacterMaster master;

            [global::System.Diagnostics.DebuggerHidden]
            public MapMechanicsRun(int state)
            {
                // The value passed in becomes the first step. MapMechanics passes 0.
                step = state;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.IDisposable.Dispose()
            {
                // Held references are dropped so an abandoned run keeps nothing reachable; the step becomes -2.
                closure = null;
                extraSkills = null;
                summons = null;
                sage = null;
                targetMaster = null;
                bunta = null;
                ceiling = null;
                gamaken = null;
                titanMaster = null;
                wispMaster = null;
                titan = null;
                wisp = null;
                nextScene = null;
                master = null;
                step = -2;
            }
        }

        /// <summary>
        /// The closure of MapMechanics: the victim whose fireballs FiredByVictim (just fired) and FlyingFromVictim (still
        /// flying) look for.
        /// </summary>
        private sealed class MapMechanicsClosure
        {
            /// <summary>
            /// Null when no target body was found. Step 13 returns early in that case, before
            /// either filter is used.
            /// </summary>
            public RoR2.CharacterBody victim;

            internal bool FiredByVictim(RoR2.Projectile.ProjectileController p)
            {
                // A projectile matches when its owner is the victim's game object.
                // FlyingFromVictim below uses the same test.
                return p.owner == victim.gameObject;
            }

            internal bool FlyingFromVictim(RoR2.Projectile.ProjectileController p)
            {
                return p.owner == victim.gameObject;
            }
        }
    }
}
