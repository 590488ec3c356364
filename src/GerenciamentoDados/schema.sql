-- Tabelas que o GerenciadorDados usa com o SQL padrão (sem ComandoX), para MariaDB.
-- As chaves são geradas pelo servidor: o código acha cada código (cod_*) buscando de novo pela
-- chave natural depois de inserir. As colunas data guardam o texto 'MM/dd/yyyy' que o código
-- monta, e por isso são CHAR(10): uma coluna DATE do MariaDB recusa esse texto.
-- Uso: mariadb BANCO < schema.sql

CREATE TABLE IF NOT EXISTS ecf (
	cod_ecf INT AUTO_INCREMENT PRIMARY KEY,
	numero_serie VARCHAR(20) NOT NULL,
	numero_caixa INT NOT NULL
);

CREATE TABLE IF NOT EXISTS cliente (
	cod_cliente INT AUTO_INCREMENT PRIMARY KEY,
	cpf_cgc VARCHAR(29) NOT NULL,
	nome VARCHAR(30),
	endereco VARCHAR(80)
);

CREATE TABLE IF NOT EXISTS produto (
	cod_produto INT AUTO_INCREMENT PRIMARY KEY,
	descricao VARCHAR(200) NOT NULL,
	unidade_medida VARCHAR(10),
	cod_barras VARCHAR(49)
);

CREATE TABLE IF NOT EXISTS cupom (
	cod_cupom INT AUTO_INCREMENT PRIMARY KEY,
	cod_ecf INT NOT NULL,
	numero INT NOT NULL,
	acrescimo DECIMAL(14,2),
	desconto DECIMAL(14,2),
	data CHAR(10) NOT NULL,
	subtotal DECIMAL(14,2),
	status CHAR(2) NOT NULL,
	cod_cliente INT NULL,
	cod_vendedor INT NULL
);

CREATE TABLE IF NOT EXISTS item (
	cod_cupom INT NOT NULL,
	cod_produto INT NOT NULL,
	numero_sequencial INT NOT NULL,
	quantidade DECIMAL(12,3),
	valor_unitario DECIMAL(14,3),
	acrescimo DECIMAL(14,2),
	desconto DECIMAL(14,2),
	valor_aliquota DECIMAL(5,2),
	tipo_aliquota VARCHAR(10),
	status CHAR(2) NOT NULL,
	total_rateio DECIMAL(14,2) NULL,
	PRIMARY KEY (cod_cupom, numero_sequencial)
);

CREATE TABLE IF NOT EXISTS info_diaria (
	cod_ecf INT NOT NULL,
	cont_reducao_z INT,
	cont_reinicio_operacao INT,
	venda_bruta DECIMAL(16,2),
	grande_total DECIMAL(18,2),
	data CHAR(10) NOT NULL,
	PRIMARY KEY (cod_ecf, data)
);
