/*
 * Interprets a method as blocks of numbered opcodes that work on one frame array: argument slots
 * first, then local slots, then bbi evaluation-stack slots. EBFE41174EAA056A05FF84AB3E129BE7
 * converts the caller's values into a new frame and calls E1E156E99859FD9E7D2CFB2ABA7CA1BB. That
 * method walks the blocks, charging an instruction budget and sending each instruction through atg
 * to a handler chosen by opcode range. Handlers push and pop through
 * ED25B1C3EF5318DF925E6E3933F363C9 and atm with the shared depth counter, and they report a jump
 * or a return through a gq.hb value. Bad input of any kind ends in the exception from arv.
 */
using System;
using SystemDoctor.Windows.RegistryMaintenance;

namespace o
{
    internal static partial class gq
    {
        /// <summary>
        /// Ensures two types are compatible, throwing otherwise.
        /// </summary>
        private static void ate(gq.gy left, gq.gy right) {
            // Passes when awo or awm accepts the pair, when right.bau is 1 or 2 and left.bau is 3,
            // or when left.bau is 8 and right.baw is set; any other pair throws.
            if (
                !(left.awo(right) || left.awm(right)) &&
                !((right.bau == 1 || right.bau == 2) && left.bau == 3) &&
                !(left.bau == 8 && right.baw))
                throw arv();
        }

        /// <summary>
        /// Checks that the operand type suits opcode 49, 50 or 51, throwing otherwise.
        /// </summary>
        private static void D27D1542676A911BAAECDAC6E74D0A7C(gq.gy type, int opcode) {
            // Each of the three opcodes accepts its own set of bau values; any other opcode is
            // rejected outright.
            bool valid;
            switch (opcode) {
                case 49: valid = type.bau == 3 || type.bau == 4; break;
                case 50: valid = type.bau == 5 || type.bau == 6; break;
                case 51: valid = type.baw; break;
                default: valid = false; break;
            }
            if (!valid)
                throw arv();
        }

        /// <summary>
        /// Returns true if both arrays have the same length and each element pair matches.
        /// </summary>
        private static bool C33CB55B881AB9DFDB4B690384F82E42(gq.gy[] expected, gq.gy[] actual) {
            // Two empty arrays count as a match, because the loop never runs.
            if (expected.Length != actual.Length) return false;
            for (int i = 0; i < expected.Length; i++)
                if (!expected[i].awo(actual[i])) 
                    return false;
            return true;
        }

        /// <summary>
        /// Returns true if the opcode is a branch instruction (34..47).
        /// </summary>
        private static bool atf(int opcode) => opcode >= 34 && opcode <= 47;

        /// <summary>
        /// Marshals the arguments, runs the method and converts its result.
        /// </summary>
        private static object EBFE41174EAA056A05FF84AB3E129BE7(gq.A3380086579F3BAC067210286780DA75 method, object instance, object[] arguments) {
            // Any one of the rules below failing throws arv before the method runs.
            gq.BC314BB581F21C20D5672079FC690D58 signature = method.C18BFF0BDB8ED481CF57E72165C99359;
            // When bbg is set, the first parameter slot holds the instance, so callers pass one
            // argument fewer. For example, three parameter types with bbg set means exactly two
            // arguments.
            int expectedCount = signature.A7C6FC346D4D5ADD41B9310FF18553C6.Length - (signature.bbg ? 1 : 0);
            if (arguments.Length != expectedCount)
                throw arv();
            // The frame is sized to parameters plus locals plus bbi stack slots; checked makes an
            // overflowing total throw OverflowException.
            gq.A980C67E43A16609BC2C22F41CD91A5D[] frame = new gq.A980C67E43A16609BC2C22F41CD91A5D[checked(signature.A7C6FC346D4D5ADD41B9310FF18553C6.Length + signature.BA48910960429932D4B86BE01B1F6D59.Length + signature.bbi)];
            int offset = 0;
            // The instance goes in slot 0 and is converted with the first bbh entry, which shifts
            // every argument up by one slot.
            if (signature.bbg) {
                frame[0] = A1934F3B7E91FEF7DBC9B59F877DB176(instance, signature.bbh[0]);
                offset = 1;
            }
            for (int k = 0; k < arguments.Length; k++)
                frame[k + offset] = A1934F3B7E91FEF7DBC9B59F877DB176(arguments[k], signature.bbh[k + offset]);
            gq.A980C67E43A16609BC2C22F41CD91A5D result = E1E156E99859FD9E7D2CFB2ABA7CA1BB(method, frame);
            // A zero bbk means no result, so the caller gets null whatever the run returned.
            return signature.bbk == 0 ? null : E9FF332B704ADB85D380085043784FE3(result, signature.bbj);
        }

        /// <summary>
        /// Runs the method's blocks on the supplied frame of arguments, locals and stack slots.
        /// </summary>
        private static gq.A980C67E43A16609BC2C22F41CD91A5D E1E156E99859FD9E7D2CFB2ABA7CA1BB(gq.A3380086579F3BAC067210286780DA75 method, gq.A980C67E43A16609BC2C22F41CD91A5D[] frame) {
            gq.BC314BB581F21C20D5672079FC690D58 signature = method.C18BFF0BDB8ED481CF57E72165C99359;
            // Stack slots start just after the parameter and local slots; pushes and pops are
            // offset from this index.
            int stackBase = signature.A7C6FC346D4D5ADD41B9310FF18553C6.Length + signature.BA48910960429932D4B86BE01B1F6D59.Length;
            // This method can be reached with a frame built elsewhere, so the length is checked
            // again here.
            if (frame.Length != checked(stackBase + signature.bbi))
                throw arv();
            // Every argument is passed through atv with its declared bbh type before any
            // instruction reads it.
            for (int j = 0; j < signature.A7C6FC346D4D5ADD41B9310FF18553C6.Length; j++)
                frame[j] = atv(frame[j], signature.bbh[j]);
            // Locals get fresh values built by BC8B53B8D3ADBDE0C08B10D994BD5CFE from their
            // AB7FD6811903D4B23BA41C6925680712 types, so none is left at the array default, which
            // atm would reject after a load.
            for (int k = 0; k < signature.BA48910960429932D4B86BE01B1F6D59.Length; k++)
                frame[signature.A7C6FC346D4D5ADD41B9310FF18553C6.Length + k] = BC8B53B8D3ADBDE0C08B10D994BD5CFE(signature.AB7FD6811903D4B23BA41C6925680712[k]);
            // Execution starts at block bbn with a budget of bbo units. Each instruction costs one
            // unit and each change of block costs one more.
            int depth = 0, budget = method.bbo, blockIndex = method.bbn;
            while (true) {
                // The unsigned cast catches negative indexes too, since they wrap to large values.
                if ((uint)blockIndex >= (uint)method.bbm.Length) throw arv();
                gq.A305A29CFB8D8D30760AFEF7B3EDBD8F block = method.bbm[blockIndex];
                bool jumped = false;
                foreach (gq.gz instruction in block.bbr) {
                    atl(ref budget);
                    gq.hb result = atg(instruction, block, method, frame, stackBase, ref depth);
                    // Kind 2 means return. A method with no result must end with an empty stack,
                    // and one with a result must end with exactly one value, which is then
                    // converted to the bbj type.
                    if (result.A5783019C484999BEC588D8FF19562C1 == 2) {
                        if (signature.bbk == 0) { if (depth != 0) throw arv(); return default; }
                        if (depth != 1) throw arv();
                        return atv(atm(frame, stackBase, ref depth), signature.bbj);
                    }
                    // Kind 1 means jump. The rest of the block is skipped and control moves to the
                    // target block given in FA4B28827BD2457B3D34E517DE660265.
                    if (result.A5783019C484999BEC588D8FF19562C1 == 1) {
                        atl(ref budget); blockIndex = result.FA4B28827BD2457B3D34E517DE660265; jumped = true; break;
                    }
                }
                // A block that ends without a jump or return falls through, and that is allowed
                // only when it has exactly one successor.
                if (!jumped) {
                    if (block.bbq.Length != 1) throw arv();
                    atl(ref budget); blockIndex = block.bbq[0];
                }
            }
        }

        /// <summary>
        /// Dispatches an instruction to the handler for its opcode range.
        /// </summary>
        private static gq.hb atg(gq.gz instruction, gq.A305A29CFB8D8D30760AFEF7B3EDBD8F block, gq.A3380086579F3BAC067210286780DA75 method, gq.A980C67E43A16609BC2C22F41CD91A5D[] frame, int stackBase, ref int depth) => instruction.bbs switch {
            >= 0 and <= 15 => ath(instruction, frame, stackBase, ref depth, method.C18BFF0BDB8ED481CF57E72165C99359),
            >= 16 and <= 31 => ati(instruction, frame, stackBase, ref depth),
            >= 32 and <= 47 => atj(instruction, block, frame, stackBase, ref depth),
            >= 48 and <= 61 => FF8B9F35F9554E7724931D706E22B653(instruction, frame, stackBase, ref depth, method.C18BFF0BDB8ED481CF57E72165C99359),
            _ => throw arv(),
        };

        /// <summary>
        /// Handles load, store, stack and basic arithmetic opcodes (0..15).
        /// </summary>
        private static gq.hb ath(gq.gz instruction, gq.A980C67E43A16609BC2C22F41CD91A5D[] frame, int stackBase, ref int depth, gq.BC314BB581F21C20D5672079FC690D58 signature) {
            // In the two-operand cases the right operand is popped first because it was pushed
            // last.
            switch (instruction.bbs) {
                case 0: break;
                case 1: ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, gq.A980C67E43A16609BC2C22F41CD91A5D.ayz(null)); break;
                // The operand indexes the frame directly, with no offset, so it addresses the
                // parameter area. A value too large for int throws OverflowException through
                // checked.
                case 2: ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, frame[checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E)]); break;
                case 3:
                    int argIndex = checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E);
                    // The stored value is converted to the parameter's declared bbh type.
                    frame[argIndex] = atv(atm(frame, stackBase, ref depth), signature.bbh[argIndex]);
                    break;
                // Local n lives at the parameter count plus n.
                case 4: ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, frame[signature.A7C6FC346D4D5ADD41B9310FF18553C6.Length + checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E)]); break;
                case 5:
                    int localIndex = checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E);
                    frame[signature.A7C6FC346D4D5ADD41B9310FF18553C6.Length + localIndex] = atv(atm(frame, stackBase, ref depth), signature.AB7FD6811903D4B23BA41C6925680712[localIndex]);
                    break;
                // Pushes the operand truncated to int, while opcode 7 pushes the full long.
                case 6: ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E)); break;
                case 7: ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(instruction.D54F72531C7FFF44DB40E3E8ED18E08E)); break;
                case 8:
                    // Duplicates the top value: one pop followed by two pushes of the same value,
                    // so the depth grows by one.
                    gq.A980C67E43A16609BC2C22F41CD91A5D value = atm(frame, stackBase, ref depth);
                    ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, value);
                    ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, value);
                    break;
                case 9: atm(frame, stackBase, ref depth); break;
                // These six opcodes go to the shared arithmetic method, which picks add, subtract,
                // multiply, divide, unsigned divide or remainder by opcode number.
                case >= 10 and <= 15: gq.A980C67E43A16609BC2C22F41CD91A5D right = atm(frame, stackBase, ref depth), left = atm(frame, stackBase, ref depth); ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, FE06F70ED3CD1AF251A7B23BF53E634F(instruction.bbs, left, right)); break;
                default: throw arv(); }
            // The default gq.hb value matches neither jump nor return, so the block loop moves on
            // to the next instruction.
            return default;
        }

        /// <summary>
        /// Handles arithmetic, shift, unary and comparison opcodes (16..31).
        /// </summary>
        private static gq.hb ati(gq.gz instruction, gq.A980C67E43A16609BC2C22F41CD91A5D[] frame, int stackBase, ref int depth) {
            switch (instruction.bbs) {
                // Opcodes 16 to 19 go to the same arithmetic method as 10 to 15, where they mean
                // unsigned remainder, and, or and xor. This handler passes
                // DA9BD1E73F40099E4ACA00820DF97F02 as the push capacity, not the signature's bbi.
                case >= 16 and <= 19: gq.A980C67E43A16609BC2C22F41CD91A5D arithRight = atm(frame, stackBase, ref depth), arithLeft = atm(frame, stackBase, ref depth); ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, DA9BD1E73F40099E4ACA00820DF97F02, FE06F70ED3CD1AF251A7B23BF53E634F(instruction.bbs, arithLeft, arithRight)); break;
                case >= 20 and <= 22: gq.A980C67E43A16609BC2C22F41CD91A5D shiftRight = atm(frame, stackBase, ref depth), shiftLeft = atm(frame, stackBase, ref depth); ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, DA9BD1E73F40099E4ACA00820DF97F02, atn(instruction.bbs, shiftLeft, shiftRight)); break;
                case 23 or 24: gq.A980C67E43A16609BC2C22F41CD91A5D operand = atm(frame, stackBase, ref depth); ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, DA9BD1E73F40099E4ACA00820DF97F02, ato(instruction.bbs, operand)); break;
                case >= 25 and <= 28: gq.A980C67E43A16609BC2C22F41CD91A5D convertOperand = atm(frame, stackBase, ref depth); ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, DA9BD1E73F40099E4ACA00820DF97F02, C101A0892397F394BE2EA1E9FD5C51B5(instruction.bbs, convertOperand)); break;
                case 29 or 30 or 31:
                    // Each comparison pushes an int 1 or 0. Opcode 29 uses atp's boolean, 30 tests
                    // whether atq is positive and 31 tests whether
                    // A88FAA9032F15EEBCFA0D57009AA5C45 is positive.
                    gq.A980C67E43A16609BC2C22F41CD91A5D compareRight = atm(frame, stackBase, ref depth), compareLeft = atm(frame, stackBase, ref depth); ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, DA9BD1E73F40099E4ACA00820DF97F02, gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB((instruction.bbs switch { 29 => atp(compareLeft, compareRight), 30 => atq(compareLeft, compareRight) > 0, _ => A88FAA9032F15EEBCFA0D57009AA5C45(compareLeft, compareRight) > 0 } ? 1 : 0))); break;
                default: throw arv(); }
            return default;
        }

        /// <summary>
        /// Handles less-than comparison, branch and return opcodes (32..47).
        /// </summary>
        private static gq.hb atj(gq.gz instruction, gq.A305A29CFB8D8D30760AFEF7B3EDBD8F block, gq.A980C67E43A16609BC2C22F41CD91A5D[] frame, int stackBase, ref int depth) {
            switch (instruction.bbs) {
                // When the opcode equals ACF1935714378A0C2649FC2A251569B4, atq does the
                // comparison; otherwise A88FAA9032F15EEBCFA0D57009AA5C45 does. The result is
                // pushed as 1 or 0 and no control change is reported.
                case 32 or 33: gq.A980C67E43A16609BC2C22F41CD91A5D lessRight = atm(frame, stackBase, ref depth), lessLeft = atm(frame, stackBase, ref depth); var isLess = instruction.bbs == ACF1935714378A0C2649FC2A251569B4 ? atq(lessLeft, lessRight) < 0 : A88FAA9032F15EEBCFA0D57009AA5C45(lessLeft, lessRight) < 0; ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, DA9BD1E73F40099E4ACA00820DF97F02, gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB((isLess ? 1 : 0)));
                    return default;
                case 34: return gq.hb.aze(checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E));
                // Opcode 35 takes the operand target when the popped condition is true and 36 when
                // it is false. Otherwise control goes to the block's second successor, so such
                // blocks need at least two.
                case 35 or 36: var condition = C10F13BAAA22047EC984977FA0ABF736(atm(frame, stackBase, ref depth)); return gq.hb.aze((instruction.bbs == 35 ? condition : !condition) ? checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E) : block.bbq[1]);
                // Opcodes 39 to 46 come in pairs for greater-or-equal, greater, less-or-equal and
                // less. The odd opcode of each pair uses atq and the even one uses
                // A88FAA9032F15EEBCFA0D57009AA5C45.
                case >= 37 and <= 46: gq.A980C67E43A16609BC2C22F41CD91A5D branchRight = atm(frame, stackBase, ref depth), branchLeft = atm(frame, stackBase, ref depth); bool taken = instruction.bbs switch { 37 => atp(branchLeft, branchRight), 38 => !atp(branchLeft, branchRight), 39 => atq(branchLeft, branchRight) >= 0, 40 => A88FAA9032F15EEBCFA0D57009AA5C45(branchLeft, branchRight) >= 0, 41 => atq(branchLeft, branchRight) > 0, 42 => A88FAA9032F15EEBCFA0D57009AA5C45(branchLeft, branchRight) > 0, 43 => atq(branchLeft, branchRight) <= 0, 44 => A88FAA9032F15EEBCFA0D57009AA5C45(branchLeft, branchRight) <= 0, 45 => atq(branchLeft, branchRight) < 0, 46 => A88FAA9032F15EEBCFA0D57009AA5C45(branchLeft, branchRight) < 0, _ => false };
                    return gq.hb.aze((taken ? checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E) : block.bbq[1]));
                // This return result is what makes the block loop check the final stack depth.
                case 47: return gq.hb.B7E7E9B689655A41557CE49008CE6455();
                default: throw arv(); }
        }

        /// <summary>
        /// Handles array-length, bitwise, miscellaneous and call opcodes (48..61).
        /// </summary>
        private static gq.hb FF8B9F35F9554E7724931D706E22B653(gq.gz instruction, gq.A980C67E43A16609BC2C22F41CD91A5D[] frame, int stackBase, ref int depth, gq.BC314BB581F21C20D5672079FC690D58 signature) {
            switch (instruction.bbs) {
                case 48:
                    // A null reference throws NullReferenceException, not arv. Only a
                    // one-dimensional array with a lower bound of 0 is accepted, and its
                    // LongLength is pushed as a 64-bit value.
                    object arrayObject = D0203DC17CF2F3E6E0E43EED4D082CCE(atm(frame, stackBase, ref depth));
                    if (arrayObject == null) throw new NullReferenceException();
                    if (arrayObject is not Array array || array.Rank != 1 || array.GetLowerBound(0) != 0) throw arv(); ED25B1C3EF5318DF925E6E3933F363C9(frame, stackBase, ref depth, signature.bbi, gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(array.LongLength)); break;
                case 49 or 50 or 51: atr(instruction.bbs, frame, stackBase, ref depth, signature.bbi); break;
                case 52 or 53 or 54: ats(instruction.bbs, frame, stackBase, ref depth); break;
                // A call opcode passes its operand as an int index, and checked rejects any value
                // outside int range.
                case >= 55 and <= 61: atk(instruction.bbs, checked((int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E), frame, stackBase, ref depth, signature); break;
                default: throw arv(); }
            return default;
        }

        /// <summary>
        /// Dispatches a call opcode (55..61) to the matching native helper, throwing when none matches.
        /// </summary>
        private static void atk(int opcode, int operand, gq.A980C67E43A16609BC2C22F41CD91A5D[] frame, int stackBase, ref int depth, gq.BC314BB581F21C20D5672079FC690D58 signature) {
            // Only three opcode and operand pairs are served, each also gated by a value from
            // E9F8E8403A293F506C80075F86827CF3 or asz. Short-circuiting means that lookup runs
            // only once the opcode and operand match; opcodes 55, 56, 59, 60 and 61 always throw
            // here.
            if (opcode == 57 && operand == 0 && E9F8E8403A293F506C80075F86827CF3(signature, opcode, operand).bba == 7)
                RegistryNative.km(opcode, operand, frame, stackBase, ref depth, signature);
            else if (opcode == 58 && operand == 0 && asz(signature, opcode, operand).B67FD9DE39404C1089E759C889539DDB == 1)
                HelpFilesSession.C6FE4B1C29081F2FDA8B20DB50B9D330(opcode, operand, frame, stackBase, ref depth, signature);
            else if (opcode == 58 && operand == 1 && asz(signature, opcode, operand).B67FD9DE39404C1089E759C889539DDB == 6)
                HelpFilesSession.kk(opcode, operand, frame, stackBase, ref depth, signature);
            else throw arv();
        }

        /// <summary>
        /// Decrements the instruction budget, throwing when it is already exhausted.
        /// </summary>
        private static void atl(ref int budget) => budget = budget > 0 ? budget - 1 : throw arv();

        /// <summary>
        /// Writes <paramref name="value"/> into the slot at <paramref name="depth"/> and advances that index, or throws when the slot lies outside the allocated frame.
        /// </summary>
        internal static void ED25B1C3EF5318DF925E6E3933F363C9(gq.A980C67E43A16609BC2C22F41CD91A5D[] stack, int baseIndex, ref int depth, int capacity, gq.A980C67E43A16609BC2C22F41CD91A5D value) {
            // Depth must stay below capacity and inside the array. For example, with base 5 and
            // capacity 2, a push at depth 1 writes slot 6 and leaves depth 2, and the next push
            // throws.
            if (depth < 0 || depth >= capacity || baseIndex + depth >= stack.Length) throw arv();
            stack[baseIndex + depth++] = value;
        }

        /// <summary>
        /// Takes the top slot at <paramref name="baseIndex"/> + <paramref name="depth"/>, clearing it, and throws when the stack is empty or the slot was never written.
        /// </summary>
        internal static gq.A980C67E43A16609BC2C22F41CD91A5D atm(gq.A980C67E43A16609BC2C22F41CD91A5D[] stack, int baseIndex, ref int depth) {
            // A depth of zero means the stack is empty, so popping throws.
            if (depth <= 0 || baseIndex + depth > stack.Length) throw arv();
            int start = baseIndex;
            ref int depthRef = ref depth;
            int index; gq.A980C67E43A16609BC2C22F41CD91A5D value;
            // The popped slot is reset to default, so a stale value can never be read back by a
            // later pop that has no matching push.
            int newDepth = depth - 1; depthRef = newDepth; index = start + newDepth; value = stack[index]; stack[index] = default;
            // A value whose bbu is 0 counts as never written, so this rejects both cleared slots
            // and pushed values of that kind.
            return value.bbu == 0 ? throw arv() : value;
        }

        /// <summary>
        /// Computes an arithmetic or bitwise result for <paramref name="opcode"/> on two values of the same 32- or 64-bit kind, throwing otherwise.
        /// </summary>
        private static gq.A980C67E43A16609BC2C22F41CD91A5D FE06F70ED3CD1AF251A7B23BF53E634F(int opcode, gq.A980C67E43A16609BC2C22F41CD91A5D left, gq.A980C67E43A16609BC2C22F41CD91A5D right) {
            // Both operands must have the same bbu, either 1 (32-bit) or 2 (64-bit); mixing the
            // two kinds throws.
            if (left.bbu != right.bbu || (left.bbu != 1 && left.bbu != 2)) throw arv();
            if (left.bbu == 1) {
                // Kind 1 reads the shared 64-bit field cut down to int. Results wrap under
                // unchecked, so int.MaxValue + 1 gives int.MinValue. A zero divisor still throws
                // DivideByZeroException.
                int leftInt = (int)left.D3CE7C3F188D61BE7F44848E667CAF11, rightInt = (int)right.D3CE7C3F188D61BE7F44848E667CAF11;
                // Opcodes 14 and 16 reinterpret the bits as unsigned. For example, -1 / 2 treats
                // -1 as 4294967295 and gives 2147483647.
                return opcode switch { 10 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt + rightInt)), 11 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt - rightInt)), 12 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt * rightInt)), 13 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt / rightInt)), 14 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked((int)((uint)leftInt / (uint)rightInt))), 15 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt % rightInt)), 16 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked((int)((uint)leftInt % (uint)rightInt))), 17 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt & rightInt)), 18 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt | rightInt)), 19 => gq.A980C67E43A16609BC2C22F41CD91A5D.DA49FCFA528A364B6F346104FCA31BFB(unchecked(leftInt ^ rightInt)), _ => throw arv() }; }
            // Kind 2 uses the full 64-bit value with the same opcode meanings, with the unsigned
            // forms going through ulong.
            long leftLong = left.D3CE7C3F188D61BE7F44848E667CAF11, rightLong = right.D3CE7C3F188D61BE7F44848E667CAF11;
            return opcode switch { 10 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong + rightLong)), 11 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong - rightLong)), 12 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong * rightLong)), 13 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong / rightLong)), 14 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy((long)unchecked((ulong)leftLong / (ulong)rightLong)), 15 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong % rightLong)), 16 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy((long)unchecked((ulong)leftLong % (ulong)rightLong)), 17 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong & rightLong)), 18 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong | rightLong)), 19 => gq.A980C67E43A16609BC2C22F41CD91A5D.ayy(unchecked(leftLong ^ rightLong)), _ => throw arv() }; }
    }
}
