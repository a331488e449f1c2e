/*
 * Lexer of the formula and query language that SqlParser.g4 parses: a cut-down T-SQL with
 * Chinese keywords (本报表, 并且, 形如, ...). The build generates SqlLexer.cs from this file with
 * Antlr4.CodeGenerator 4.6.6 into obj/.
 *
 * Token numbers: SqlParserTreeVisitor compares some raw token types with integer literals
 * (the binary and unary operators, the join kinds, the sort orders, the Chinese NOT and the
 * Chinese CAST). Those tokens take fixed numbers from SqlTokenTypes.tokens, imported below;
 * every other token is numbered by ANTLR after them. Keep the two files in step: changing a
 * pinned number silently changes what the visitor builds.
 *
 *   K_ASC=5  K_DESC=14  K_FULL=22  K_LEFT=33  K_RIGHT=47
 *   K_CN_ASC=65  K_CN_DESC=67  K_CN_NOT=70  K_CN_CAST=93
 *   STAR=123 DIVIDE=124 MODULE=125 PLUS=126 MINUS=127 BIT_NOT=128 BIT_OR=129 BIT_AND=130 BIT_XOR=131
 *
 * English keywords are case-insensitive. A Chinese keyword is only recognised as a whole
 * word: "有值并且" with no space between is one identifier, as the longest match wins.
 */
lexer grammar SqlLexer;

options { tokenVocab = SqlTokenTypes; }

// ---- English keywords -------------------------------------------------------------------
K_ALL:          A L L;
K_AND:          A N D;
K_AS:           A S;
K_ASC:          A S C;
K_BETWEEN:      B E T W E E N;
K_BY:           B Y;
K_CASE:         C A S E;
K_CAST:         C A S T;
K_DESC:         D E S C;
K_DISTINCT:     D I S T I N C T;
K_ELSE:         E L S E;
K_END:          E N D;
K_EXCEPT:       E X C E P T;
K_EXISTS:       E X I S T S;
K_FROM:         F R O M;
K_FULL:         F U L L;
K_GROUP:        G R O U P;
K_HAVING:       H A V I N G;
K_IN:           I N;
K_INNER:        I N N E R;
K_INTERSECT:    I N T E R S E C T;
K_IS:           I S;
K_JOIN:         J O I N;
K_LEFT:         L E F T;
K_LIKE:         L I K E;
K_NOT:          N O T;
K_NULL:         N U L L;
K_ON:           O N;
K_OR:           O R;
K_ORDER:        O R D E R;
K_OUTER:        O U T E R;
K_PERCENT:      P E R C E N T;
K_RIGHT:        R I G H T;
K_SELECT:       S E L E C T;
K_THEN:         T H E N;
K_THIS:         T H I S;
K_TOP:          T O P;
K_UNION:        U N I O N;
K_VALUES:       V A L U E S;
K_WHEN:         W H E N;
K_WHERE:        W H E R E;

// ---- Chinese keywords (the texts ExpressionTreeReverseTranslator writes back) ------------
K_CN_THIS:      '本报表';
K_CN_SYS:       '系统变量';
K_CN_AND:       '并且';
K_CN_ASC:       '升序';
K_CN_BETWEEN:   '介于';
K_CN_DESC:      '降序';
K_CN_IN:        '属于此集合';
K_CN_LIKE:      '形如';
K_CN_NOT:       '不满足';
K_CN_NOT_IN:    '不属于集合';
K_CN_NOT_NULL:  '有值';
K_CN_NULL:      '无值';
K_CN_OR:        '或者';
K_CN_CAST:      '数值转字符';

// ---- Aggregate function names ------------------------------------------------------------
// MAX is also the size in a data type: varchar(max).
F_EN_AVG:       A V G;
F_EN_COUNT:     C O U N T;
F_EN_MAX:       M A X;
F_EN_MIN:       M I N;
F_EN_SUM:       S U M;
F_EN_STDEV:     S T D E V;
F_EN_STDEVP:    S T D E V P;
F_EN_VAR:       V A R;
F_EN_VARP:      V A R P;
F_CN_AVG:       '平均';
F_CN_COUNT:     '计数';
F_CN_COUNT_DISTINCT: '计数排除重复';
F_CN_MAX:       '最大值';
F_CN_MIN:       '最小值';
F_CN_SUM:       '合计';

// ---- Whitespace and comments -------------------------------------------------------------
SPACE:          [ \t\r\n\u000C\u3000]+ -> skip;
COMMENT:        '/*' .*? '*/' -> channel(HIDDEN);
LINE_COMMENT:   '--' ~[\r\n]* -> channel(HIDDEN);

// ---- Identifiers and literals ------------------------------------------------------------
// [name] and "name"; a closing bracket or quote inside is written twice.
SQUARE_BRACKET_ID: '[' (~']' | ']' ']')+ ']';
DOUBLE_QUOTE_ID:   '"' (~'"' | '"' '"')+ '"';
LOCAL_ID:       '@' ID_PART+;
// The key of an annotation pair: {#key: "value"} after a column.
NOTE_ID:        '#' ID_PART+;
ID:             ID_START ID_PART*;
STRING:         N? '\'' (~'\'' | '\'\'')* '\'';
DECIMAL:        DEC_DIGIT+;
REAL:           (DEC_DIGIT+ | DEC_DOT_DEC) E [+-]? DEC_DIGIT+;
FLOAT:          DEC_DOT_DEC;

// ---- Operators and punctuation -----------------------------------------------------------
EQUAL:          '=';
GREATER:        '>';
LESS:           '<';
EXCLAMATION:    '!';
DOT:            '.';
LR_BRACKET:     '(';
RR_BRACKET:     ')';
LCURLY:         '{';
RCURLY:         '}';
COMMA:          ',';
SEMI:           ';';
COLON:          ':';
STAR:           '*';
DIVIDE:         '/';
MODULE:         '%';
PLUS:           '+';
MINUS:          '-';
BIT_NOT:        '~';
BIT_OR:         '|';
BIT_AND:        '&';
BIT_XOR:        '^';

// ---- Fragments ---------------------------------------------------------------------------
fragment ID_START:  [a-zA-Z_] | FULL_WIDTH_LETTER;
fragment ID_PART:   [a-zA-Z_$@#0-9] | FULL_WIDTH_LETTER;
fragment DEC_DOT_DEC: DEC_DIGIT+ '.' DEC_DIGIT+ | DEC_DIGIT+ '.' | '.' DEC_DIGIT+;
fragment DEC_DIGIT: [0-9];

// Letters outside ASCII, CJK among them (the ranges T-SQL grammars use).
fragment FULL_WIDTH_LETTER
    : '\u00c0'..'\u00d6'
    | '\u00d8'..'\u00f6'
    | '\u00f8'..'\u00ff'
    | '\u0100'..'\u1fff'
    | '\u2c00'..'\u2fff'
    | '\u3040'..'\u318f'
    | '\u3300'..'\u337f'
    | '\u3400'..'\u3fff'
    | '\u4e00'..'\u9fff'
    | '\ua000'..'\ud7ff'
    | '\uf900'..'\ufaff'
    | '\uff10'..'\uff19'
    | '\uff21'..'\uff3a'
    | '\uff41'..'\uff5a'
    ;

fragment A: [aA]; fragment B: [bB]; fragment C: [cC]; fragment D: [dD]; fragment E: [eE];
fragment F: [fF]; fragment G: [gG]; fragment H: [hH]; fragment I: [iI]; fragment J: [jJ];
fragment K: [kK]; fragment L: [lL]; fragment M: [mM]; fragment N: [nN]; fragment O: [oO];
fragment P: [pP]; fragment Q: [qQ]; fragment R: [rR]; fragment S: [sS]; fragment T: [tT];
fragment U: [uU]; fragment V: [vV]; fragment W: [wW]; fragment X: [xX]; fragment Y: [yY];
fragment Z: [zZ];
