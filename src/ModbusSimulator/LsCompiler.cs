/*
 * Compiles a rung-based LsProject into a LogicProgram and a list of per-line diagnostics. Compile
 * normalizes and expands the project, then walks each rung. Stage nodes feed a running flow
 * expression through AccStage, and each output node receives the current flow, wrapped in a keyed
 * ProbeExpr, through EmitOutput, which appends statements to program.Body. Operands are resolved
 * against externalVars through ExternalVars.ResolveStrict. Each resolved variable passes through
 * Register, which uses the shared 'seen' dictionary so program.Vars gets each key once. Resolution
 * failures record a LogicDiagnostic and either substitute a constant 0 or skip the output, so
 * compilation always reaches the end of the project.
 */
namespace zenrelin.ModbusSimulator
{
    internal static class LsCompiler
    {
        /// <summary>
        /// Rung index r maps to the 1-based line used in every Line field and diagnostic. A null
        /// source is compiled as a blank project instead of failing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static LogicCompileResult Compile(LsProject source, System.Collections.Generic.List<LogicVar> externalVars)
        {
            LogicCompileResult logicCompileResult = new LogicCompileResult();
            LogicProgram logicProgram = new LogicProgram();
            logicProgram.Source = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9884);
            logicCompileResult.Program = logicProgram;
            if (source == null)
            {
                source = LsProject.CreateBlank();
            }
            // ExpandSpans returns a project that replaces source, so all rungs, stages and outputs
            // below come from the expanded form, not the caller's object.
            source.Normalize();
            source = source.ExpandSpans(true);
            // Shared by every rung and case-insensitive, so a variable referenced on many lines,
            // or with different letter case, is added to program.Vars only once.
            System.Collections.Generic.Dictionary<string, LogicVar> seen = new System.Collections.Generic.Dictionary<string, LogicVar>(System.StringComparer.OrdinalIgnoreCase);
            logicCompileResult.Errors = new System.Collections.Generic.List<LogicDiagnostic>();
            for (int r = 0; r < source.Rungs.Count; r++)
            {
                LsRung rung = source.Rungs[r];
                int line = r + 1;
                // A blank rung produces no statements and no diagnostics, even if it holds an
                // output type with no target.
                if (IsBlankRung(rung))
                {
                    continue;
                }
                // The flow starts as the constant 1, so an output placed before any stage is
                // driven by 1.
                LogicExpr acc = new ConstExpr
                {
                    Value = 1.0,
                    Line = line
                };
                // Counts output nodes only; stage nodes don't advance it. It feeds both OutKey and
                // the level that EmitOutput turns into a state-key suffix, so the first output
                // gets 0 and the second gets 1.
                int outputIndex = 0;
                foreach (LsNode n in rung.Nodes())
                {
                    // A stage replaces acc with a new expression that wraps the old one. Outputs
                    // never change acc, so a stage after an output continues from the flow that
                    // existed before that output.
                    if (n.IsStage)
                    {
                        acc = AccStage(acc, r, n.StageIndex, n.Stage, externalVars, logicProgram, seen, logicCompileResult.Errors, line);
                        continue;
                    }
                    ProbeExpr outFlow = new ProbeExpr
                    {
                        Key = OutKey(r, outputIndex),
                        Operand = acc,
                        Line = line
                    };
                    EmitOutput(n.Output, outputIndex, line, outFlow, externalVars, logicProgram, seen, logicCompileResult.Errors);
                    outputIndex++;
                }
            }
            // Success depends only on whether any diagnostic was recorded. Skipped outputs and
            // 0-substituted operands each add one, so any of them makes Success false.
            logicCompileResult.Success = logicCompileResult.Errors.Count == 0;
            return logicCompileResult;
        }

        /// <summary>
        /// A rung counts as non-blank as soon as any output has a non-empty A, B, C or R, or any
        /// stage or span item passes ItemHasRef. A null rung, or one with only empty parts, is
        /// blank.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsBlankRung(LsRung rung)
        {
            if (rung == null)
            {
                return true;
            }
            foreach (LsOutput output in rung.Outputs())
            {
                if (output != null && (!string.IsNullOrEmpty(output.A) || !string.IsNullOrEmpty(output.B) || !string.IsNullOrEmpty(output.C) || !string.IsNullOrEmpty(output.R)))
                {
                    return false;
                }
            }
            if (rung.Stages != null)
            {
                foreach (LsStage stage in rung.Stages)
                {
                    if (stage != null && stage.Items != null)
                    {
                        foreach (LsItem it in stage.Items)
                        {
                            if (ItemHasRef(it))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            if (rung.Spans != null)
            {
                foreach (LsSpan span in rung.Spans)
                {
                    if (span != null && span.Items != null)
                    {
                        foreach (LsItem it2 in span.Items)
                        {
                            if (ItemHasRef(it2))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Items of the type named by string 8654 never count as references, matching
        /// BuildItemExpr, which turns that type into the constant 1. Other items count if A or B is
        /// non-empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ItemHasRef(LsItem it)
        {
            if (it == null || it.T == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8654))
            {
                return false;
            }
            return !string.IsNullOrEmpty(it.A) || !string.IsNullOrEmpty(it.B);
        }

        /// <summary>
        /// The first output of a rung gets the bare prefix, rung and suffix. Later outputs append
        /// outIdx + 1. For example, rung 3 with outIdx 0 gives prefix+"3"+suffix, and outIdx 1
        /// gives prefix+"3"+suffix+"2".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string OutKey(int rung, int outIdx)
        {
            if (outIdx <= 0)
            {
                return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9220) + rung + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9912);
            }
            return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9220) + rung + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9912) + (outIdx + 1);
        }

        /// <summary>
        /// Builds one stage's contribution to the rung flow. The incoming acc is wrapped in a
        /// probe. Each item becomes a leaf wrapped in its own keyed probe, and items are folded
        /// left to right with the 1354 operator. The fold is joined to the incoming probe with the
        /// 1344 operator and wrapped in a final probe that becomes Compile's new acc. Keys all
        /// derive from text, built from rung index r and stage index s, so they are unique per
        /// rung, stage and item.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr AccStage(LogicExpr acc, int r, int s, LsStage stage, System.Collections.Generic.List<LogicVar> externalVars, LogicProgram program, System.Collections.Generic.Dictionary<string, LogicVar> seen, System.Collections.Generic.List<LogicDiagnostic> errors, int line)
        {
            string text = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9220) + r + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9924) + s;
            ProbeExpr operand = new ProbeExpr
            {
                Key = text + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9932),
                Operand = acc,
                Line = line
            };
            LogicExpr logicExpr = null;
            for (int i = 0; i < stage.Items.Count; i++)
            {
                LsItem it = stage.Items[i];
                LogicExpr leaf;
                // Chain items take a separate path. With ChainProbe set, the full chain is built
                // and published under ChainKey. Without it, only a ProbeRefExpr carrying ChainKey
                // is emitted, so none of that chain's parts are resolved, registered or checked
                // for errors here.
                if (it != null && it.Chain != null && it.Chain.Count > 0)
                {
                    if (it.ChainProbe)
                    {
                        LogicExpr expr = BuildChainExpr(it, text + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9942) + i, externalVars, program, seen, errors, line);
                        leaf = new ProbeExpr
                        {
                            Key = it.ChainKey,
                            Operand = expr,
                            Line = line
                        };
                    }
                    else
                    {
                        leaf = new ProbeRefExpr
                        {
                            Key = it.ChainKey,
                            Line = line
                        };
                    }
                }
                else
                {
                    // Single items get an edge key made from the item's own key plus a further
                    // suffix, so edge functions in different items, stages or rungs never share
                    // state.
                    leaf = BuildItemExpr(it, text + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9942) + i + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9950), externalVars, program, seen, errors, line);
                }
                // Negation for the item type named by 8646 is applied on this per-item probe.
                // Inside a chain, BuildChainExpr negates each matching part instead.
                LogicExpr itemExpr = new ProbeExpr
                {
                    Key = text + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9942) + i,
                    Operand = leaf,
                    Negated = (it != null && it.T == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8646)),
                    Line = line
                };
                // The first item seeds the fold, so a one-item stage has no combining BinaryExpr.
                if (logicExpr == null)
                {
                    logicExpr = itemExpr;
                    continue;
                }
                logicExpr = new BinaryExpr
                {
                    Op = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(1354),
                    Left = logicExpr,
                    Right = itemExpr,
                    EvaluateBoth = true,
                    Line = line
                };
            }
            // A stage with an empty item list contributes the constant 0, not 1.
            if (logicExpr == null)
            {
                logicExpr = new ConstExpr
                {
                    Value = 0.0,
                    Line = line
                };
            }
            // The combining nodes built here and in BuildChainExpr set EvaluateBoth. The compare
            // and math nodes built elsewhere in this class do not.
            BinaryExpr andNode = new BinaryExpr
            {
                Op = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(1344),
                Left = operand,
                Right = logicExpr,
                EvaluateBoth = true,
                Line = line
            };
            return new ProbeExpr
            {
                Key = text + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9964),
                Operand = andNode,
                Line = line
            };
        }

        /// <summary>
        /// Emits the statement for one output. The target is resolved first, and if that fails
        /// nothing is emitted because ResolveOutput has already recorded the error. Dispatch on o.T
        /// gives five forms: a conditional constant assignment, an edge or timer function with a
        /// preset, a function with a reset argument, a conditional value or math assignment, and a
        /// plain assignment of the flow.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void EmitOutput(LsOutput o, int level, int line, LogicExpr outFlow, System.Collections.Generic.List<LogicVar> externalVars, LogicProgram program, System.Collections.Generic.Dictionary<string, LogicVar> seen, System.Collections.Generic.List<LogicDiagnostic> errors)
        {
            // Level 0 yields no suffix and level 2 yields string 9978 followed by "2". This keeps
            // state keys of several outputs on the same line distinct.
            string suffix = ((level <= 0) ? "" : (vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9978) + level));
            LogicVar outVar = ResolveOutput(o, externalVars, program, seen, errors, line);
            if (outVar == null)
            {
                return;
            }
            string t = o.T;
            // The 8700 type writes 1 and the 8710 type writes 0, and only while outFlow holds.
            // There is no else body, so the variable keeps its last value when the flow drops.
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8700) || t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8710))
            {
                IfStmt ifStmt = new IfStmt
                {
                    Condition = outFlow,
                    ThenBody = new System.Collections.Generic.List<LogicStmt> { new AssignStmt
                    {
                        Target = outVar,
                        Value = new ConstExpr
                        {
                            Value = ((o.T == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8700)) ? 1 : 0),
                            Line = line
                        },
                        Line = line
                    } },
                    Line = line
                };
                program.Body.Items.Add(ifStmt);
                return;
            }
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(2066) || t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(2076))
            {
                // The key prefix depends on which of the two types this is, followed by the line
                // and suffix. These keys use the 1-based line, unlike OutKey, which uses the rung
                // index.
                string edgeKey = ((o.T == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(2076)) ? (vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9998) + line + suffix) : (vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(9986) + line + suffix));
                System.Collections.Generic.List<LogicExpr> args = new System.Collections.Generic.List<LogicExpr>
                {
                    new StringExpr
                    {
                        Text = edgeKey,
                        Line = line
                    },
                    outFlow,
                    new ConstExpr
                    {
                        Value = ((o.P > 0) ? o.P : 1000),
                        Line = line
                    }
                };
                FuncExpr edge = new FuncExpr
                {
                    Name = o.T,
                    Args = args,
                    Line = line
                };
                AssignStmt item2 = new AssignStmt
                {
                    Target = outVar,
                    Value = edge,
                    Line = line
                };
                program.Body.Items.Add(item2);
                return;
            }
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086))
            {
                System.Collections.Generic.List<LogicExpr> resetArgs = new System.Collections.Generic.List<LogicExpr>
                {
                    new StringExpr
                    {
                        Text = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10018) + line + suffix,
                        Line = line
                    },
                    outFlow,
                    new ConstExpr
                    {
                        Value = ((o.P > 0) ? o.P : 1),
                        Line = line
                    }
                };
                // R is looked up only with ResolveStrict, so unlike BuildOperand it is never tried
                // as a number or named constant. An unknown name records an error and becomes 0,
                // while an empty R silently becomes 0.
                if (!string.IsNullOrEmpty(o.R))
                {
                    LogicVar resetVar = ExternalVars.ResolveStrict(externalVars, o.R);
                    if (resetVar == null)
                    {
                        errors.Add(new LogicDiagnostic(line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10030) + line + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10040) + o.R + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10062)));
                        resetArgs.Add(new ConstExpr
                        {
                            Value = 0.0,
                            Line = line
                        });
                    }
                    else
                    {
                        Register(resetVar, program, seen);
                        resetArgs.Add(new VarExpr
                        {
                            Var = resetVar,
                            Line = line
                        });
                    }
                }
                else
                {
                    resetArgs.Add(new ConstExpr
                    {
                        Value = 0.0,
                        Line = line
                    });
                }
                FuncExpr rtg = new FuncExpr
                {
                    Name = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(2086),
                    Args = resetArgs,
                    Line = line
                };
                program.Body.Items.Add(new AssignStmt
                {
                    Target = outVar,
                    Value = rtg,
                    Line = line
                });
                return;
            }
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8720) || t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730) || t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740) || t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750) || t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8678))
            {
                LogicExpr operand = BuildOperand(o.B, externalVars, program, seen, errors, line, FirstRole(o.T));
                // When LsTypes.IsMath accepts o.T, any type except 8678 combines B and C with
                // LsTypes.MathOp. Otherwise only B is assigned.
                if (LsTypes.IsMath(o.T) && o.T != vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8678))
                {
                    operand = new BinaryExpr
                    {
                        Op = LsTypes.MathOp(o.T),
                        Left = operand,
                        Right = BuildOperand(o.C, externalVars, program, seen, errors, line, SecondRole(o.T)),
                        Line = line
                    };
                }
                // The value is written only while outFlow holds, so the variable keeps its
                // previous value otherwise.
                IfStmt item3 = new IfStmt
                {
                    Condition = outFlow,
                    ThenBody = new System.Collections.Generic.List<LogicStmt> { new AssignStmt
                    {
                        Target = outVar,
                        Value = operand,
                        Line = line
                    } },
                    Line = line
                };
                program.Body.Items.Add(item3);
                return;
            }
            // Any output type not matched above assigns the flow itself on every scan, so the
            // variable follows the rung state.
            program.Body.Items.Add(new AssignStmt
            {
                Target = outVar,
                Value = outFlow,
                Line = line
            });
        }

        /// <summary>
        /// Builds each chain part with BuildItemExpr, giving it its own edge key, and wraps parts
        /// of the 8646 type in a negated probe keyed from ChainKey, or from keyPrefix when ChainKey
        /// is null. Parts are folded left to right with the 1344 operator. The constant-1 result
        /// for an empty chain is never reached from AccStage, which calls this only when Chain has
        /// items.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildChainExpr(LsItem comp, string keyPrefix, System.Collections.Generic.List<LogicVar> externalVars, LogicProgram program, System.Collections.Generic.Dictionary<string, LogicVar> seen, System.Collections.Generic.List<LogicDiagnostic> errors, int line)
        {
            LogicExpr logicExpr = null;
            for (int i = 0; i < comp.Chain.Count; i++)
            {
                LsItem part = comp.Chain[i];
                LogicExpr leaf = BuildItemExpr(part, keyPrefix + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10116) + i, externalVars, program, seen, errors, line);
                if (part != null && part.T == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8646))
                {
                    leaf = new ProbeExpr
                    {
                        Key = (comp.ChainKey ?? keyPrefix) + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10124) + i,
                        Operand = leaf,
                        Negated = true,
                        Line = line
                    };
                }
                logicExpr = ((logicExpr != null) ? new BinaryExpr
                {
                    Op = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(1344),
                    Left = logicExpr,
                    Right = leaf,
                    EvaluateBoth = true,
                    Line = line
                } : leaf);
            }
            return logicExpr ?? new ConstExpr
            {
                Value = 1.0,
                Line = line
            };
        }

        /// <summary>
        /// A null item or the 8654 type yields 1. Compare and edge types build their operands
        /// through BuildOperand, so numbers are accepted and an empty A or B is an error. Any other
        /// type treats A as a named constant via TryConst, then as a variable, without a
        /// numeric-literal check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildItemExpr(LsItem item, string edgeKey, System.Collections.Generic.List<LogicVar> externalVars, LogicProgram program, System.Collections.Generic.Dictionary<string, LogicVar> seen, System.Collections.Generic.List<LogicDiagnostic> errors, int line)
        {
            if (item == null || item.T == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8654))
            {
                return new ConstExpr
                {
                    Value = 1.0,
                    Line = line
                };
            }
            if (LsTypes.IsCompare(item.T))
            {
                return new BinaryExpr
                {
                    Op = LsTypes.NormalizeOp(item.Op),
                    Left = BuildOperand(item.A, externalVars, program, seen, errors, line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10132)),
                    Right = BuildOperand(item.B, externalVars, program, seen, errors, line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10144)),
                    Line = line
                };
            }
            if (LsTypes.IsEdge(item.T))
            {
                System.Collections.Generic.List<LogicExpr> args = new System.Collections.Generic.List<LogicExpr>
                {
                    new StringExpr
                    {
                        Text = edgeKey,
                        Line = line
                    },
                    BuildOperand(item.A, externalVars, program, seen, errors, line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10156))
                };
                return new FuncExpr
                {
                    Name = item.T,
                    Args = args,
                    Line = line
                };
            }
            if (LsTypes.TryConst(item.A, out var cv))
            {
                return new ConstExpr
                {
                    Value = cv,
                    Line = line
                };
            }
            LogicVar var = ExternalVars.ResolveStrict(externalVars, item.A);
            if (var == null)
            {
                // An unknown name records a diagnostic and reads as 0, so the rung still compiles
                // into a complete expression tree.
                errors.Add(new LogicDiagnostic(line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10030) + line + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10172) + item.A + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10186)));
                return new ConstExpr
                {
                    Value = 0.0,
                    Line = line
                };
            }
            Register(var, program, seen);
            VarExpr item2 = new VarExpr();
            item2.Var = var;
            item2.Line = line;
            return item2;
        }

        /// <summary>
        /// Supplies the role label for the first operand of an output, used only in BuildOperand's
        /// diagnostics. The three types named by 8730, 8740 and 8750 get their own labels, and
        /// every other type shares the default.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string FirstRole(string t)
        {
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730))
            {
                return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10246);
            }
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740))
            {
                return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10256);
            }
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750))
            {
                return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10266);
            }
            return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10276);
        }

        /// <summary>
        /// Supplies the matching label for the second operand (C). It is reached only for math
        /// outputs, from EmitOutput.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string SecondRole(string t)
        {
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8730))
            {
                return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10288);
            }
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8740))
            {
                return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10296);
            }
            if (t == vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(8750))
            {
                return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10304);
            }
            return vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10312);
        }

        /// <summary>
        /// A null, empty or whitespace token records an error naming the role and yields 0.
        /// Otherwise three lookups are tried in order: a number, a named constant, then a variable.
        /// Only the number test uses the trimmed text; the constant and variable lookups receive
        /// the token as given.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildOperand(string token, System.Collections.Generic.List<LogicVar> externalVars, LogicProgram program, System.Collections.Generic.Dictionary<string, LogicVar> seen, System.Collections.Generic.List<LogicDiagnostic> errors, int line, string role)
        {
            if (string.IsNullOrEmpty(token) || token.Trim().Length == 0)
            {
                errors.Add(new LogicDiagnostic(line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10030) + line + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10320) + role + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10328)));
                return new ConstExpr
                {
                    Value = 0.0,
                    Line = line
                };
            }
            string text = token.Trim();
            if (LsTypes.TryNumber(text, out var result))
            {
                return new ConstExpr
                {
                    Value = result,
                    Line = line
                };
            }
            if (LsTypes.TryConst(token, out var cv))
            {
                return new ConstExpr
                {
                    Value = cv,
                    Line = line
                };
            }
            LogicVar var = ExternalVars.ResolveStrict(externalVars, token);
            if (var == null)
            {
                errors.Add(new LogicDiagnostic(line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10030) + line + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10320) + role + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10376) + token + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10382)));
                return new ConstExpr
                {
                    Value = 0.0,
                    Line = line
                };
            }
            Register(var, program, seen);
            VarExpr item = new VarExpr();
            item.Var = var;
            item.Line = line;
            return item;
        }

        /// <summary>
        /// Returns null after recording a diagnostic when the output is null, has an empty target
        /// A, or names an unknown variable. EmitOutput treats null as "emit nothing".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar ResolveOutput(LsOutput o, System.Collections.Generic.List<LogicVar> externalVars, LogicProgram program, System.Collections.Generic.Dictionary<string, LogicVar> seen, System.Collections.Generic.List<LogicDiagnostic> errors, int line)
        {
            if (o == null || string.IsNullOrEmpty(o.A))
            {
                errors.Add(new LogicDiagnostic(line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10030) + line + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10442)));
                return null;
            }
            LogicVar var = ExternalVars.ResolveStrict(externalVars, o.A);
            if (var == null)
            {
                errors.Add(new LogicDiagnostic(line, vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10030) + line + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10484) + o.A + vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10498)));
                return null;
            }
            Register(var, program, seen);
            return var;
        }

        /// <summary>
        /// The key is v.Key, or v.Name when Key is null. A variable with both null is still usable
        /// in expressions but is never added to program.Vars. On duplicates the first LogicVar seen
        /// wins, so Vars lists variables in order of first reference. For example, "Motor" then
        /// "MOTOR" adds only the first.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Register(LogicVar v, LogicProgram program, System.Collections.Generic.Dictionary<string, LogicVar> seen)
        {
            string text = v.Key ?? v.Name;
            if (text != null && !seen.ContainsKey(text))
            {
                seen.Add(text, v);
                program.Vars.Add(v);
            }
        }
    }
}
