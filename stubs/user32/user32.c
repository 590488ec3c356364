/* user32.c: substituto (stand-in) do user32.dll do Windows para a biblioteca sob Mono no Linux;
 * não faz parte da biblioteca Pririro.Fiscal. Só BlockInput (TEFDiscado.TravarTeclado): não trava
 * nada e devolve sucesso. Compilado em libuser32.so e posto ao lado do assembly que o chama, onde
 * o Mono o acha para "user32.dll":  gcc -shared -fPIC -o libuser32.so user32.c */
int BlockInput(int fBlockIt)
{
	return 1;
}
