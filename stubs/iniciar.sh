#!/bin/bash
# Inicia os substitutos para usar a biblioteca nesta máquina: o par de pseudo-terminais (socat),
# o substituto da impressora fiscal numa ponta e o do Gerenciador Padrão do TEF no diretório de
# trabalho. A porta a passar a ImpressoraFiscal é DIR/ecf. Compile antes: dotnet build.
# Uso: stubs/iniciar.sh [DIR] [--modelo "TEXTO"]   (Ctrl-C encerra tudo)
RAIZ="$(cd "$(dirname "$0")/.." && pwd)"
DIR="$(realpath "${1:-.}")"
shift
socat pty,raw,echo=0,link="$DIR/ecf" pty,raw,echo=0,link="$DIR/ecf-impressora" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -e "$DIR/ecf-impressora" ]; do sleep 0.1; done
mono "$RAIZ/stubs/GpSimulador/bin/Debug/net48/GpSimulador.exe" "$DIR" &
echo "porta da impressora: $DIR/ecf" >&2
mono "$RAIZ/stubs/EcfSimulador/bin/Debug/net48/EcfSimulador.exe" "$DIR/ecf-impressora" "$@"
