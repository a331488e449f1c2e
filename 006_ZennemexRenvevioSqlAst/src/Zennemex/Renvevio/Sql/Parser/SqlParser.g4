/*
 * Parser of the formula and query language of the designer: expressions, search conditions,
 * select list elements and SELECT statements of a cut-down T-SQL, with Chinese keywords and
 * column references written [table].[column] (or 本报表.[table].[column], this.[table].[column]).
 *
 * The build generates SqlParser.cs from this file with Antlr4.CodeGenerator 4.6.6 into obj/.
 * The visitor and listener interfaces and base classes are committed beside this file
 * (ISqlParserVisitor.cs, ISqlParserListener.cs, SqlParserBaseVisitor.cs, SqlParserBaseListener.cs)
 * and SqlParserTreeVisitor.cs turns a parse tree into the Zennemex.Renvevio.Sql.Ast tree. So:
 *  - every rule and every labelled alternative here must be one they name, and no others:
 *    each generated context dispatches to Visit<Name>/Enter<Name>/Exit<Name> of those interfaces;
 *  - the sub-rules, tokens and labels of each alternative are the accessors the tree visitor
 *    reads (a rule referenced twice in an alternative gives a list accessor, once a single one);
 *  - the token numbers the tree visitor compares are pinned in SqlLexer.g4.
 *
 * Entry rules used by Renvevio (SqlAbstractSyntaxParser): expression, select_list_elem,
 * search_condition, select_statement. They do not require EOF (statement does), so input after
 * a complete phrase is left unread without an error: expression on "[a].[b] >" gives [a].[b].
 *
 * Known limitation, kept from the T-SQL grammar this derives from: a unary sign applies to the
 * whole expression that follows it, so "-a + b" reads as "-(a + b)". A signed number is a
 * constant, so "-1 + b" reads as "(-1) + b".
 */
parser grammar SqlParser;

options { tokenVocab = SqlLexer; }

statement
    : expression EOF
    | search_condition EOF
    ;

select_statement
    : query_expression order_by_clause? SEMI?
    ;

// Always in brackets: a bare subquery here would let WHERE, GROUP BY, ... follow a query
// specification anywhere, and the SLL pass would then end a query early instead of failing.
derived_table
    : LR_BRACKET subquery RR_BRACKET
    | LR_BRACKET table_value_constructor RR_BRACKET
    ;

function_call
    : aggregate_windowed_function                                         #aggregateFunction
    | scalar_function_name LR_BRACKET ID (COMMA expression_list)? RR_BRACKET #specificFunction
    | scalar_function_name LR_BRACKET expression_list? RR_BRACKET          #scalarFunction
    | conversion_function                                                 #conversionFunction
    ;

expression
    : primitive_expression                                                #premitiveExpression
    | function_call                                                       #functionCallExpression
    | case_expression                                                     #caseExpression
    | sys_column                                                          #sysColumnExpression
    | column                                                              #columnExpression
    | bracket_expression                                                  #bracketExpression
    | unary_operator_expression                                           #unaryExpression
    | expression op=(STAR | DIVIDE | MODULE) expression                   #binaryExpression
    | expression op=(PLUS | MINUS | BIT_AND | BIT_XOR | BIT_OR) expression #binaryExpression
    | expression comparison_operator expression                           #CompareExpression
    | expression assignment_operator expression                           #assignmentExpression
    ;

primitive_expression
    : K_NULL
    | LOCAL_ID
    | constant
    ;

case_expression
    : K_CASE expression switch_section+ (K_ELSE expression)? K_END        #SimpleCaseExpression
    | K_CASE switch_search_condition_section+ (K_ELSE expression)? K_END  #SearchCaseEXpression
    ;

unary_operator_expression
    : op=BIT_NOT expression
    | op=(PLUS | MINUS) expression
    ;

bracket_expression
    : LR_BRACKET expression RR_BRACKET
    | LR_BRACKET subquery RR_BRACKET
    ;

subquery
    : select_statement
    ;

// OR binds loosest, then AND, then NOT.
search_condition
    : search_condition_and search_condition_half*
    ;

search_condition_half
    : (K_OR | K_CN_OR) search_condition_and
    ;

search_condition_and_half
    : (K_AND | K_CN_AND) search_condition_not
    ;

search_condition_and
    : search_condition_not search_condition_and_half*
    ;

search_condition_not
    : (K_NOT | K_CN_NOT)? predicate
    ;

predicate
    : K_EXISTS LR_BRACKET subquery RR_BRACKET                                               #SubqueryPredicate
    | expression comparison_operator expression                                             #BinaryPredicate
    | expression (K_NOT | K_CN_NOT)? (K_BETWEEN | K_CN_BETWEEN) expression (K_AND | K_CN_AND) expression #BetweenCompare
    | expression (K_NOT | K_CN_NOT)? (K_IN | K_CN_IN) LR_BRACKET (subquery | expression_list) RR_BRACKET #InPredicate
    | expression K_CN_NOT_IN LR_BRACKET (subquery | expression_list) RR_BRACKET             #NotInPredicate
    | expression (K_NOT | K_CN_NOT)? (K_LIKE | K_CN_LIKE) expression                        #LikePredicate
    | expression K_IS? null_notnull                                                         #NullPredicate
    | LR_BRACKET search_condition RR_BRACKET                                                #SearchPredicate
    ;

query_expression
    : (query_specification | LR_BRACKET query_expression RR_BRACKET) sql_union*
    ;

sql_union
    : (K_UNION K_ALL? | K_EXCEPT | K_INTERSECT) (query_specification | LR_BRACKET query_expression RR_BRACKET)
    ;

query_specification
    : K_SELECT (K_ALL | K_DISTINCT)? top_clause?
      select_list
      (K_FROM table_sources)?
      (K_WHERE where=search_condition)?
      (K_GROUP K_BY group_by_item (COMMA group_by_item)*)?
      (K_HAVING having=search_condition)?
    ;

top_clause
    : K_TOP (top_percent | top_count)
    ;

top_percent
    : (REAL | FLOAT | LR_BRACKET expression RR_BRACKET) K_PERCENT
    ;

top_count
    : DECIMAL
    | LR_BRACKET expression RR_BRACKET
    ;

order_by_clause
    : K_ORDER K_BY order_by_expression (COMMA order_by_expression)*
    ;

order_by_expression
    : expression order=(K_ASC | K_DESC | K_CN_ASC | K_CN_DESC)?
    ;

group_by_item
    : expression
    ;

select_list
    : select_list_elem (COMMA select_list_elem)*
    ;

expression_elem
    : column_alias EQUAL expression                                       #SelectSetExpression
    | expression as_column_alias?                                         #SelectScalarExpression
    ;

select_list_elem
    : column
    | expression_elem
    ;

table_sources
    : table_source (COMMA table_source)*
    ;

table_source
    : table_source_item_joined
    | LR_BRACKET table_source_item_joined RR_BRACKET
    ;

table_source_item_joined
    : table_source_item join_part*
    ;

table_source_item
    : table_name as_table_alias?                                          #DirectTable
    | derived_table (as_table_alias column_alias_list?)?                  #derivedTable
    ;

// A plain JOIN is an inner join: its JOIN token is the join_type then.
join_part
    : (K_INNER K_JOIN | join_type=(K_LEFT | K_RIGHT | K_FULL) K_OUTER? K_JOIN | join_type=K_JOIN)
      table_source K_ON search_condition
    ;

switch_section
    : K_WHEN expression K_THEN expression
    ;

switch_search_condition_section
    : K_WHEN search_condition K_THEN expression
    ;

as_column_alias
    : K_AS? column_alias
    ;

as_table_alias
    : K_AS? table_alias
    ;

table_alias
    : id
    ;

column_alias_list
    : LR_BRACKET column_alias (COMMA column_alias)* RR_BRACKET
    ;

column_alias
    : id
    | STRING
    ;

table_value_constructor
    : K_VALUES LR_BRACKET expression_list RR_BRACKET (COMMA LR_BRACKET expression_list RR_BRACKET)*
    ;

expression_list
    : expression (COMMA expression)*
    ;

aggregate_windowed_function
    : fun=(F_EN_AVG | F_EN_MAX | F_EN_MIN | F_EN_SUM | F_EN_STDEV | F_EN_STDEVP | F_EN_VAR | F_EN_VARP)
      LR_BRACKET all_distinct_expression RR_BRACKET                       #EnglishAggregate
    | fun=F_CN_COUNT_DISTINCT LR_BRACKET expression RR_BRACKET            #DistinctCount
    | fun=(F_CN_AVG | F_CN_MAX | F_CN_MIN | F_CN_SUM)
      LR_BRACKET all_distinct_expression RR_BRACKET                       #ChineseAggregate
    | fun=(F_EN_COUNT | F_CN_COUNT)
      LR_BRACKET (STAR | all_distinct_expression) RR_BRACKET              #SimpleCount
    ;

all_distinct_expression
    : (K_ALL | K_DISTINCT)? expression
    ;

// [table], 本报表.[table] or this.[table]
table_name
    : ((K_THIS | K_CN_THIS) DOT)? SQUARE_BRACKET_ID
    ;

// [table].[column], optionally followed by annotations, which the tree does not keep.
column
    : table_name DOT SQUARE_BRACKET_ID annotation_expression?
    ;

annotation_expression
    : LCURLY annotation_list? RCURLY
    ;

annotation_list
    : annotation_pair (COMMA annotation_pair)*
    ;

annotation_pair
    : NOTE_ID COLON DOUBLE_QUOTE_ID                                       #annotatePair
    | ~(COMMA | RCURLY)+                                                  #annotateIgnore
    ;

// 系统变量.当前用户ID
sys_column
    : K_CN_SYS DOT id
    ;

null_notnull
    : K_NOT? K_NULL
    | K_CN_NOT_NULL
    | K_CN_NULL
    ;

scalar_function_name
    : (schema=id DOT)? procedure=id
    | K_RIGHT
    | K_LEFT
    ;

conversion_function
    : fun=(K_CAST | K_CN_CAST) LR_BRACKET expression K_AS data_type RR_BRACKET #CastFunction
    ;

data_type
    : id (LR_BRACKET (DECIMAL | F_EN_MAX) (COMMA DECIMAL)? RR_BRACKET)?
    ;

constant
    : STRING                                                              #constString
    | sign? DECIMAL                                                       #constInteger
    | sign? (REAL | FLOAT)                                                #constDeciaml
    ;

sign
    : PLUS
    | MINUS
    ;

id
    : simple_id
    | DOUBLE_QUOTE_ID
    | SQUARE_BRACKET_ID
    ;

simple_id
    : ID
    ;

comparison_operator
    : EQUAL | GREATER | LESS | LESS EQUAL | GREATER EQUAL | LESS GREATER
    | EXCLAMATION EQUAL | EXCLAMATION GREATER | EXCLAMATION LESS
    ;

// a += b, ... (SET clauses); the operator is written as two tokens.
assignment_operator
    : (PLUS | MINUS | STAR | DIVIDE | MODULE | BIT_AND | BIT_XOR | BIT_OR) EQUAL
    ;
